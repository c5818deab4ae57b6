/*
 * Holds the assembly's version string as a compile-time constant for use within this assembly.
 */
using System.Diagnostics.CodeAnalysis;

[assembly: SuppressMessage("Style", "IDE0130:Namespace does not match folder structure", Justification = "<Pending>")]
namespace System
{
    [ExcludeFromCodeCoverage]
    internal static class AssemblyVersionInformation
    {
        internal const string Version = "6.0.36.1";
    }
}
