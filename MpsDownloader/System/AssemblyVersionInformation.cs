/*
 * Sets the assembly version and exposes the same string as a constant.
 */
using System.Reflection;

[assembly: AssemblyVersion("6.0.36.1")]

namespace System
{
	internal static class AssemblyVersionInformation
	{
		internal const string Version = "6.0.36.1";
	}
}
