/*
 * Sets empty descriptive assembly attributes and holds the assembly version as an internal
 * constant.
 */
using System.Reflection;

[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("")]
[assembly: AssemblyProduct("")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

namespace System
{
  internal static class AssemblyVersionInformation
  {
    internal const string Version = "6.0.36.1";
  }
}
