/*
 * Pass-through converter: it accepts every extension and returns the input file unchanged, or made
 * PDF/A compliant by the base class when a PDF/A mode is set. AggregateConverter's Initialize does
 * not count it as a working converter.
 */
using Contracts;
using NLog;
using System.IO;

namespace Converters
{
    public class NonConverter : DocumentConverter
    {
        /// <summary>
        /// Hides the base logger so these messages are logged under this class's name.
        /// </summary>
        private static new readonly Logger logger = LogManager.GetCurrentClassLogger();

        public override string ConverterName => "noConversion";

        public override DocumentToPrint ConvertToPdf(DocumentToPrint document)
        {
            logger.Debug("Passing document through without conversion [{0}]", Path.GetFileName(document.FullFileName));

            if (ensurePdfA || tryEnsurePdfA)
            {
                return ConvertToPdfA(document);
            }
            return new DocumentToPrint(
                document.Username,
                document.FullFileName,
                document.Metadata,
                ConversionResult.Success,
                string.Empty,
                document,
                DocumentSourceType.Converted
            );
        }

        public override bool FormatSupported(string extension)
        {
            return true;
        }
    }
}
