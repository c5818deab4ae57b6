using Contracts;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Converters
{
    /// <summary>
    /// Routes each document to the one converter chosen for its extension at initialization and
    /// falls back to the unsupported converter for anything unmapped.
    /// </summary>
    public class AggregateConverter : IDocumentConverter
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// All converters present in the aggregate
        /// </summary>
        private readonly DocumentConverter[] allConverters;

        /// <summary>
        /// Converters used for particular file extensions
        /// </summary>
        private Dictionary<string, DocumentConverter> converters;

        /// <summary>
        /// Dictionary of converters used for particular file extensions
        /// </summary>
        private readonly Dictionary<string, DocumentConverter> extensionConverters = new Dictionary<string, DocumentConverter>();

        /// <summary>
        /// Converter used when no other converter comply for the file extension.
        /// </summary>
        private readonly DocumentConverter unsupported = new UnsupportedConverter();

        /// <summary>
        /// Creates new instance of <see cref="AggregateConverter"/> with the given converters.
        /// </summary>
        /// <param name="convertors">Converters to be aggregated.</param>
        public AggregateConverter(DocumentConverter[] convertors)
        {
            allConverters = convertors;
        }

        /// <summary>
        /// Initialize all loaded converters.
        /// </summary>
        /// <returns>False, if no successfully loaded converter remains. True, otherwise.</returns>
        public bool Initialize(IConversionConfiguration conversionConfig)
        {
            logger.Debug("Initializing converters ...");

            // The query is deferred, so each enumeration below calls Initialize on every
            // configured converter again; the Any check and ToDictionary both enumerate it.
            var initializedConverters = allConverters
                .Where(c => conversionConfig.ConverterNames.Contains(c.ConverterName))  // leven data about converters in the current configuration ("conversionConfig.ConverterNames")
                .Where(c => c.Initialize(conversionConfig));                            // filtered so that converter must not only be in configuration but also be able to initialize.

            // maybe initializedConvertors are all fail-safe convertors (NonConvertor)
            if (!initializedConverters.Any(c => !(c is NonConverter)))
            {
                // no working convertors found
                return false;
            }


            // ToDictionary throws if two initialized converters share a ConverterName.
            converters = initializedConverters.ToDictionary(c => c.ConverterName, c => c);

            // For each extension the listed names are tried in configured order, and the first one
            // that is initialized and supports the extension wins.
            foreach (var kvp in conversionConfig.ExtensionConverters)
            {
                var extension = kvp.Key;        // e.g. '.pptx'
                var converterNames = kvp.Value;

                // `converters` are now an initialized value - see up
                var converterName = converterNames.FirstOrDefault(name => converters.ContainsKey(name) && converters[name].FormatSupported(extension));
                // An empty or whitespace-free missing name means none of the listed converters
                // qualified, so the extension stays unmapped.
                if (!string.IsNullOrEmpty(converterName))   // support is available
                {
                    logger.Debug("Format [{0}] will be converted by [{1}].", extension, converterName);
                    // store which converter will be used for `extension`
                    extensionConverters.Add(extension, converters[converterName]);
                }
                else  // no converter is supported (or initialized)
                {
                    // log the supported but not-available converters
                    string unloadedConverterNames = new string(
                        converterNames.SelectMany(c => (", " + c).ToCharArray())
                        .Skip(2)
                        .ToArray()
                    );
                    // The name list is joined by prefixing every name with ", " and dropping the
                    // first two characters, giving for example "a, b" from ["a", "b"].
                    logger.Warn("Format [{0}] will not be converted: [{1}] converter(s) do not support this format or could not be initialized.", extension, unloadedConverterNames);
                }
            }


            // Returns true even if no extension received a converter; only the all-NonConverter
            // case fails initialization.
            return true;
        }

        /// <summary>
        /// convert document to pdf file.
        /// </summary>
        /// <param name="document">the document to be converted</param>
        /// <returns>Successfully converted document</returns>
        public DocumentToPrint ConvertToPdf(DocumentToPrint document)
        {

            // The lookup is exact on the returned extension, so it must match the case and leading
            // dot used as keys in configuration.
            var extension = document.GetFileExtensionForFileType();

            // load converter to be used
            DocumentConverter usedConverter = extensionConverters.ContainsKey(extension) ?
                extensionConverters[extension] :
                unsupported;

            logger.Debug(
                "Selected converter [{0}] for [{1}]",
                usedConverter.GetType().Name,
                Path.GetFileName(document.FullFileName)
            );

            var result = usedConverter.ConvertToPdf(document);
            LogConversion(result, usedConverter);
            return result;
        }

        /// <summary>
        /// Unsupported conversions log at Warn, all others at Info, whether or not the conversion
        /// succeeded.
        /// </summary>
        private void LogConversion(DocumentToPrint pdfDocument, DocumentConverter converter)
        {
            string resultMessage = string.Format("Document [{1}] {0}converted",
                                pdfDocument.ConversionResult == ConversionResult.Success ? string.Empty : "not ",
                                Path.GetFileName(pdfDocument.FullFileName))
                            + string.Format("{0} ", string.IsNullOrEmpty(pdfDocument.LastErrorMessage) ? string.Empty : " message : [" + pdfDocument.LastErrorMessage + "]")
                            + string.Format("user [{0}] ", pdfDocument.Username)
                            + string.Format("original [{0}]", Path.GetFileName(pdfDocument.OriginalDocument?.FullFileName ?? string.Empty));
            // Compares by name against a fresh instance, so any converter reporting "unsupported"
            // is treated the same way.
            if (converter.ConverterName == (new UnsupportedConverter()).ConverterName)
            {
                logger.Warn(resultMessage);
            }
            else
            {
                logger.Info(resultMessage);
            }
            
        }

        /// <summary>
        /// Only converters that passed initialization are disposed; converters that were configured
        /// out or failed to initialize are left alone.
        /// </summary>
        public void Dispose()
        {
            if (converters != null)
            {
                foreach (var converter in converters.Values)
                {
                    converter.Dispose();
                }
                
                converters.Clear();
                converters = null;
            }
        }
    }
}
