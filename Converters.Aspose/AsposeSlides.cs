/*
 * Converts presentations to PDF with Aspose.Slides. SetConversionMethods stores the configuration,
 * maps each listed extension to ConvertDocument and loads the "Fonts" folder as external fonts.
 * ConvertDocument can resize the slides to the configured paper before saving.
 */
using Aspose.Slides;
using Aspose.Slides.Export;
using Configuration;
using Contracts;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Converters.Aspose
{
    public static class AsposeSlides
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private const string supportedExtensions = ".ppt, .pptx, .pps, .ppsx, .pot, .potx, .odp";
        private const int dpi = 72;
        private static IConfiguration configuration;

        public static void SetConversionMethods(Dictionary<string, Action<DocumentToPrint>> conversionMethods, IConfiguration mpsConfiguration)
        {
            configuration = mpsConfiguration;

            foreach (var ext in supportedExtensions.Split(','))
                conversionMethods[ext.Trim()] = ConvertDocument;

            FontsLoader.LoadExternalFonts(new[] { "Fonts" });
        }

        private static void ConvertDocument(DocumentToPrint document)
        {
            using (var presentation = new Presentation(document.FullFileName))
            {
                // Read before any resize and passed as the flag to both paper lookups, so the new
                // size follows the presentation's own orientation.
                var isLandscape = presentation.SlideSize.Orientation == SlideOrienation.Landscape;
                var defaultPaperSize = configuration.DefaultPaperSize;

                // With CorrectSlideSize off, slides keep the size stored in the file. With it on,
                // EnsureFit scales the content to fit the new size.
                if (configuration.CorrectSlideSize)
                {
                    presentation.SlideSize.SetSize(
                        defaultPaperSize.GetWidth(dpi, isLandscape),
                        defaultPaperSize.GetHeight(dpi, isLandscape),
                        SlideSizeScaleType.EnsureFit);
                    // Logged after SetSize, so the message shows the corrected size next to the
                    // configured paper.
                    logger.Debug("Correcting slide size [{0}] to defaultPaperSize [{1}].", presentation.SlideSize.Size, defaultPaperSize);
                }

                presentation.Save(document.ConvertedFileName, SaveFormat.Pdf);
            }
        }
    }
}
