/*
 * Holds the assembly version as a compile-time string constant.
 */
namespace System
{
    internal static class AssemblyVersionInformation
    {
        internal const string Version = "6.0.36.1";
    }
}
