using Contracts;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.IO;
using System.Collections.Generic;

namespace Converters.iTextImgConverter
{
    /// <summary>
    /// Converts one image file into a single-page PDF, scaling it down only when it does not fit
    /// inside the page minus the margin.
    /// </summary>
    public class iTextImageConverter : DocumentConverter
    {
        public override string ConverterName => "iText";

        public override bool FormatSupported(string extension)
        {
            return supportedExtensions.Contains(extension);
        }

        /// <summary>
        /// Returns an empty string on success and a message with the exception text on failure; the
        /// output file is created or truncated before conversion starts.
        /// </summary>
        protected override string ConvertOrReturnError(DocumentToPrint document)
        {
            using (var outputStream = new FileStream(document.ConvertedFileName, FileMode.Create, FileAccess.ReadWrite))
            {
                try
                {
                    var pdfDocument = new Document();
                    var writer = PdfWriter.GetInstance(pdfDocument, outputStream);

                    pdfDocument.Open();                      // Open Document to write
                    writer.StrictImageSequence = true;       // To preserve the sequence of images and pdf content.

                    // We need to scale the image to the page size to fit if it is bigger than the page size. We also need to leave a margin on the side of the page            
                    Image img = Image.GetInstance(document.FullFileName);
                    // Margin is subtracted once per axis, so it is shared across both sides of the
                    // page.
                    var maxWidth = pdfDocument.PageSize.Width - documentMargin;
                    var maxHeight = pdfDocument.PageSize.Height - documentMargin;
                    // Smaller images are left at their own size and never enlarged.
                    if (img.Width > maxWidth || img.Height > maxHeight)
                    {
                        img.ScaleToFit(maxWidth, maxHeight);
                    }

                    pdfDocument.Add(img);
                    pdfDocument.Close();
                    return "";
                }
                catch (Exception ex)
                {
                    return String.Format("Could not convert file {0} to pdf, exception was {1}", document.FullFileName, ex);
                }
                finally
                {
                    outputStream.Close();
                }
            }
        }

        /// <summary>
        /// Lookup is case-sensitive, so ".JPG" is not matched.
        /// </summary>
        private static readonly HashSet<string> supportedExtensions = new HashSet<string>() { ".bmp", ".jpeg", ".jpe", ".jpg", ".tif", ".tiff", ".png", ".gif" };

        private const int documentMargin = 75;
        
    }
}
