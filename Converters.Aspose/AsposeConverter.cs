/*
 * Adapts the static Aspose helpers to the DocumentConverter base. Initialize has each helper fill
 * one extension-to-method dictionary, and FormatSupported looks extensions up in it.
 * ConvertOrReturnError runs the matching method and turns any exception into an error message. The
 * helpers keep configuration in static fields, so the latest Initialize call sets it for every
 * instance.
 */
using Configuration;
using Contracts;
using System;
using System.Collections.Generic;

namespace Converters.Aspose
{
    public class AsposeConverter : DocumentConverter
    {
        public override string ConverterName => "aspose";
        private readonly Dictionary<string, Action<DocumentToPrint>> conversionMethods = new Dictionary<string, Action<DocumentToPrint>>();
        private readonly IEncodingDetector encodingDetector;
        private readonly IConfiguration configuration;

        public AsposeConverter(IEncodingDetector encodingDetector, IConfiguration configuration)
        {
            this.encodingDetector = encodingDetector;
            this.configuration = configuration;
        }

        /// <summary>
        /// The four helpers' extension lists share no entry, so this call order decides no mapping.
        /// </summary>
        public override bool Initialize(IConversionConfiguration conversionConfiguration)
        {
            AsposeWords.SetConversionMethods(conversionMethods, configuration, conversionConfiguration);
            AsposeCells.SetConversionMethods(conversionMethods, configuration);
            AsposeSlides.SetConversionMethods(conversionMethods, configuration);
            AsposePdf.UseOptions(conversionConfiguration.Options, encodingDetector);
            AsposePdf.SetConversionMethods(conversionMethods, configuration);
            return base.Initialize(conversionConfiguration);
        }

        /// <summary>
        /// The default ordinal comparer is used, so ".DOCX" would not match the ".docx" entry.
        /// </summary>
        public override bool FormatSupported(string extension) => conversionMethods.ContainsKey(extension);

        protected override string ConvertOrReturnError(DocumentToPrint document)
        {
            // An unregistered extension throws KeyNotFoundException here and comes back as an
            // error message. An empty string means success.
            try
            {
                conversionMethods[document.GetFileExtensionForFileType()].Invoke(document);
                return "";
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error during aspose conversion.");
                return "Unsuccessful aspose conversion " + ex.Message;
            }
        }
    }
}
