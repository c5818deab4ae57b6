/*
 * Exposes the assembly version as an internal compile-time string constant.
 */
namespace System
{
    internal static class AssemblyVersionInformation
    {
        internal const string Version = "6.0.36.1";
    }
}
