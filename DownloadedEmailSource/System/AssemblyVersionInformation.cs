/*
 * Holds the assembly version as a compile-time constant string.
 */
using System;

namespace System
{
	internal static class AssemblyVersionInformation
	{
		internal const string Version = "6.0.36.1";
	}
}
