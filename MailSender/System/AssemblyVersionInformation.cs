/*
 * Holds the assembly version string as a compile-time constant.
 */
namespace System {
  internal static class AssemblyVersionInformation
  {
    internal const string Version = "6.0.36.1";
  }
}
