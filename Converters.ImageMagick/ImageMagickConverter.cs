/*
 * Converts supported image files by running ImageMagick's convert.exe through Fork, reporting
 * failures as returned messages instead of exceptions. Before each conversion it reads the image
 * with System.Drawing to pick options: images larger than A4 at their own resolution are resized
 * to A4 pixel size, others are placed top-left on an A4 page. The conversionProcess field holds
 * the running Fork so TerminateConversion can kill it.
 */
namespace Converters.ImageMagick
{
    using Contracts;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;

    /// <summary>Convert images using ImageMagick.</summary>
    public class ImageMagickConverter : DocumentConverter
    {
        /// <summary>
        /// Matching is exact and case-sensitive and includes the leading dot, so ".JPG" is not
        /// supported.
        /// </summary>
        private static readonly HashSet<string> supportedExtensions = new HashSet<string> { ".bmp", ".jpeg", ".jpe", ".jpg", ".tif", ".tiff", ".png", ".gif" };
        private const string converterName = "imageMagickCmd";
        private const string convertorBinaryFile = "ImageMagick\\convert.exe";
        /// <summary>
        /// A4 paper size in inches, 297 by 210 millimetres.
        /// </summary>
        private const float a4HeightInches = 11.69F;
        private const float a4WidthInches = 8.27F;

        private Fork conversionProcess;

        public override string ConverterName
        {
            get
            {
                return converterName;
            }
        }

        public override bool Initialize(IConversionConfiguration conversionConfiguration)
        {
            // Runs convert.exe once with no arguments and ignores its exit code; this overload
            // does not translate start errors, so a missing binary fails Initialize with a
            // Win32Exception.
            conversionProcess = new Fork(convertorBinaryFile);
            conversionProcess.Run();
            conversionProcess = null;
            
            return base.Initialize(conversionConfiguration);
        }

        public override bool FormatSupported(string extension)
        {
            return supportedExtensions.Contains(extension);
        }

        private static string AddQuotes(string originalString)
        {
            return $"\"{originalString}\"";
        }

        protected override string ConvertOrReturnError(DocumentToPrint document)
        {
            conversionProcess = new Fork(convertorBinaryFile);
            string inputFile = document.FullFileName;
            string outputFile = document.ConvertedFileName;
            string quotedInputFile = AddQuotes(inputFile);
            string quotedOutputFile = AddQuotes(outputFile);
            

            // Called outside the try, so errors loading the image propagate instead of becoming a
            // returned message.
            string optionsForImage = GetOptionsForImage(inputFile);

            try
            {
                var exitCode = conversionProcess.Run(optionsForImage, quotedInputFile, quotedOutputFile);

                // Only positive exit codes count as failure; an empty string returned below means
                // success.
                if (exitCode > 0)
                {
                    return "External tool returned error: " + exitCode;
                }

                conversionProcess = null;
                return File.Exists(outputFile) ? "" : $"The target file {outputFile} was not created.";
            }
            catch (IOException ex)
            {
                return "Could not run external tool, error: " + ex.Message;
            }
        }

        private static string GetOptionsForImage(string imageFileName)
        {
            using (Image image = Image.FromFile(imageFileName))
            {
                float height = image.Height;
                float width = image.Width;
                // Example: 1654 by 2339 pixels at 200 dpi is about 8.27 by 11.70 inches, which is
                // taller than A4, so the result is "-resize 1654x2338".
                float heightInInches = height / image.VerticalResolution;
                float widthInInches = width / image.HorizontalResolution;

                int heightInPixels = Convert.ToInt32(image.VerticalResolution * a4HeightInches);
                int widthInPixels = Convert.ToInt32(image.HorizontalResolution * a4WidthInches);

                if (heightInInches > a4HeightInches || widthInInches > a4WidthInches)
                {
                    return $"-resize {widthInPixels}x{heightInPixels}";
                }
            }
            
            // Images that fit within A4 keep their size and are anchored at the top-left of an A4
            // page.
            return $"-page a4 -gravity NorthWest";
        }

        protected override void TerminateConversion(bool log)
        {
            // The null check covers the case where no conversion has started or the last one
            // finished with a non-positive exit code.
            conversionProcess?.Terminate();
        }
    }
}
