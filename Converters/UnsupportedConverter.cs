/*
 * Fallback converter that supports no extension and keeps the base conversion, which returns an
 * unsupported-extension error.
 */
using Contracts;
using NLog;

namespace Converters
{
    public class UnsupportedConverter : DocumentConverter
    {
        public override string ConverterName => "unsupported";

        public override bool FormatSupported(string extension)
        {
            return false;
        }
    }
}
