// Stand-in for the Aspose libraries: the two answers that the plain parts of this stand-in give.
// A licence is never accepted, and Words, Cells, Slides and Pdf have no renderer here.
using System;

namespace Aspose
{
    internal static class StandIn
    {
        public static Exception LicenceRefused()
        {
            return new InvalidOperationException("No licence can be set in this stand-in.");
        }

        public static Exception NoRenderer(string library)
        {
            return new NotSupportedException($"{library}: no renderer in this stand-in.");
        }
    }
}
