/*
 * Holds the version string for the text file converter assembly.
 */
namespace System {

    internal static class AssemblyVersionInformation {
        internal const string Version = "6.0.36.1";
    }
}
