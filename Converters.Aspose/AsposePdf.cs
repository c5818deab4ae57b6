/*
 * Converts text, XSL-FO, PCL, SVG, XPS, EPUB and image files to PDF with Aspose.Pdf. UseOptions
 * sets the plain-text font and encoding detector, and SetConversionMethods stores the
 * configuration, registers one static method per extension and loads the "Fonts" folder. The
 * conversion methods read all of this state later. Where a page is sized, it is sized from the
 * configured default paper at the dpi below. Images are placed by pixel size: small ones are
 * centered at a corrected size, others fill the page inside a 36 margin, and wide ones are added
 * while the page is rotated by 90 degrees.
 */
using Aspose.Pdf;
using Aspose.Pdf.Text;
using Configuration;
using Contracts;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

using PdfDocument = Aspose.Pdf.Document;
using PdfPage = Aspose.Pdf.Page;
using Rectangle = Aspose.Pdf.Rectangle;
using Size = System.Drawing.Size;

namespace Converters.Aspose
{
    public static class AsposePdf
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private const string supportedImageExtensions =
            ".bmp, .jpeg, .jpe, .jpg, .tif, .tiff, .png, .gif, .emf, .ico, .wmf";

        /// <summary>
        /// Resolution passed to every GetHeight and GetWidth call in this class.
        /// </summary>
        private const int dpi = 72;
        private static IEncodingDetector encodingDetector;
        private static IConfiguration configuration;

        /// <summary>
        /// Applied in PrintLandscape and CreateRectangleAtCenterOfPage but not in
        /// IsImageSmallerThanPage, which compares raw pixels. For example, a 400-pixel width counts
        /// as 301.2.
        /// </summary>
        private const float imageResolutionCorrection = 0.753f; //Aspose Image to page resolution correction correction

        /// <summary>
        /// The font key is optional; without it the default name at the end of the class stays. The
        /// detector is consulted only when a text document has no encoding of its own.
        /// </summary>
        public static void UseOptions(Dictionary<string, string> options, IEncodingDetector detector)
        {
            if (options.ContainsKey("asposePlainTextFont"))
                plainTextFont = options["asposePlainTextFont"];

            encodingDetector = detector;
        }

        public static void SetConversionMethods(Dictionary<string, Action<DocumentToPrint>> conversionMethods, IConfiguration mpsConfiguration)
        {
            configuration = mpsConfiguration;

            // The indexer overwrites any entry already stored under the same key.
            conversionMethods[".txt"] = ConvertText;
            conversionMethods[".fo"] = ConvertFo;
            conversionMethods[".pcl"] = ConvertPcl;
            conversionMethods[".svg"] = ConvertSvg;
            conversionMethods[".xps"] = ConvertXps;
            conversionMethods[".epub"] = ConvertEpub;

            foreach (var ext in supportedImageExtensions.Split(','))
                conversionMethods[ext.Trim()] = ConvertImage;

            LoadCustomFonts();
        }

        /// <summary>
        /// Reads the whole file into one text fragment on a single added page, then sizes that page
        /// to the default paper with the flag false.
        /// </summary>
        private static void ConvertText(DocumentToPrint document)
        {
            using (var pdfDocument = new PdfDocument())
            {
                var pdfPage = pdfDocument.Pages.Add();
                // The document's own encoding takes precedence; the detector runs only when that
                // is null.
                var encoding = document.Encoding ?? encodingDetector.Detect(document.FullFileName);
                var textFragment = new TextFragment(ReadFile(document.FullFileName, encoding));
                // Resolved by the extension method below; a name FontRepository cannot find leaves
                // the fragment's default font.
                textFragment.TextState.SetFontFileName(plainTextFont);
                pdfPage.Paragraphs.Add(textFragment);
                pdfPage.PageInfo.Height = configuration.DefaultPaperSize.GetHeight(dpi, false);
                pdfPage.PageInfo.Width = configuration.DefaultPaperSize.GetWidth(dpi, false);
                pdfDocument.Save(document.ConvertedFileName);
            }
        }

        private static string ReadFile(string documentFileName, Encoding encoding)
        {
            string content = null;
            // Returns null when the file is missing, and the text fragment is then built from
            // null; a read error is logged and thrown on, so the conversion fails.
            if (File.Exists(documentFileName))
            {
                try
                {
                    content = File.ReadAllText(documentFileName, encoding);
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "There was an error during reading a file.");
                    throw;
                }
            }

            return content;
        }

        /// <summary>
        /// The load options name the input format. No page size is set, so the pages keep the size
        /// the loader produced, as in the PCL and XPS methods.
        /// </summary>
        private static void ConvertFo(DocumentToPrint document)
        {
            using (var pdfDocument = new PdfDocument(document.FullFileName, new XslFoLoadOptions()))
            {
                pdfDocument.Save(document.ConvertedFileName);
            }
        }

        private static void ConvertPcl(DocumentToPrint document)
        {
            using (var pdfDocument = new PdfDocument(document.FullFileName, new PclLoadOptions()))
            {
                pdfDocument.Save(document.ConvertedFileName);
            }
        }

        private static void ConvertSvg(DocumentToPrint document)
        {
            using (var pdfDocument = new PdfDocument(document.FullFileName, new SvgLoadOptions()))
            {
                // Both lookups pass the IsLandscape value of the loaded document, so height and
                // width are taken for the same orientation.
                pdfDocument.PageInfo.Height = configuration.DefaultPaperSize.GetHeight(dpi, pdfDocument.PageInfo.IsLandscape);
                pdfDocument.PageInfo.Width = configuration.DefaultPaperSize.GetWidth(dpi, pdfDocument.PageInfo.IsLandscape);
                pdfDocument.Save(document.ConvertedFileName);
            }
        }

        private static void ConvertXps(DocumentToPrint document)
        {
            using (var pdfDocument = new PdfDocument(document.FullFileName, new XpsLoadOptions()))
            {
                pdfDocument.Save(document.ConvertedFileName);
            }
        }

        private static void ConvertEpub(DocumentToPrint document)
        {
            using (var pdfDocument = new PdfDocument(document.FullFileName, new EpubLoadOptions()))
            {
                // EPUB pages are sized to the default paper with the flag false, as plain text is.
                pdfDocument.PageInfo.Height = configuration.DefaultPaperSize.GetHeight(dpi, false);
                pdfDocument.PageInfo.Width = configuration.DefaultPaperSize.GetWidth(dpi, false);
                pdfDocument.Save(document.ConvertedFileName);
            }
        }

        private static void ConvertImage(DocumentToPrint document)
        {
            using (var pdfDocument = new PdfDocument())
            {
                var pdfPage = pdfDocument.Pages.Add();
                AddImageToPage(pdfPage, document.FullFileName);
                // Sized with the flag true, the same value IsImageSmallerThanPage measures
                // against.
                pdfPage.PageInfo.Height = configuration.DefaultPaperSize.GetHeight(dpi, true);
                pdfPage.PageInfo.Width = configuration.DefaultPaperSize.GetWidth(dpi, true);
                pdfDocument.Save(document.ConvertedFileName);
            }
        }

        /// <summary>
        /// Example: a 1000×600 image is wider than tall and counts as 753 wide. If the default
        /// paper width (flag false) minus 72 is below 753, the image takes the rotated path. There
        /// the rectangle is turned only when the image is too big to be centered, and the page
        /// rotation is reset to None after AddImage so only that call sees it.
        /// </summary>
        private static void AddImageToPage(PdfPage page, string fullFileName)
        {
            var imageSize = LoadImageSize(fullFileName);
            // The same margin of 36 goes to PrintLandscape and IsImageSmallerThanPage, so all
            // three measure one printable area.
            var rectangle = CreateImageRectangle(imageSize, page, 36);

            if (PrintLandscape(imageSize, 36))
            {
                if (!IsImageSmallerThanPage(imageSize, 36))
                {
                    rectangle.Rotate(Rotation.on90);
                }

                page.Rotate = Rotation.on90;
                page.AddImage(fullFileName, rectangle);
                page.Rotate = Rotation.None;
                return;
            }

            page.AddImage(fullFileName, rectangle);
        }

        /// <summary>
        /// Small images keep their corrected size at the page center. Any other image gets the page
        /// rectangle shrunk by the margin on every side.
        /// </summary>
        private static Rectangle CreateImageRectangle(Size imageSize, PdfPage page, float margin)
        {
            if (IsImageSmallerThanPage(imageSize, margin))
            {
                return CreateRectangleAtCenterOfPage(imageSize, page, margin);
            }

            return new Rectangle(
                page.Rect.LLX + margin,
                page.Rect.LLY + margin,
                page.Rect.URX - margin,
                page.Rect.URY - margin);
        }

        /// <summary>
        /// Example: a 400×200 image becomes 301×150 after correction and truncation to int, since
        /// 150.6 drops to 150. That gives x = centerX − 150.5 and y = centerY − 75. On the
        /// landscape path the two centers swap, because AddImage runs while the page is rotated by
        /// 90 degrees.
        /// </summary>
        private static Rectangle CreateRectangleAtCenterOfPage(Size imageSize, PdfPage page, float margin)
        {
            var imageWidth = (int) (imageSize.Width * imageResolutionCorrection);
            var imageHeight = (int) (imageSize.Height * imageResolutionCorrection);
            var centerHorizontal = page.Rect.Center().X;
            var centerVertical = page.Rect.Center().Y;

            var x = centerHorizontal - (imageWidth / 2f);
            var y = centerVertical - (imageHeight / 2f);

            if (PrintLandscape(imageSize, margin))
            {
                x = centerVertical - (imageWidth / 2f);
                y = centerHorizontal - (imageHeight / 2f);
            }

            var right = x + imageWidth;
            var top = y + imageHeight;
            return new Rectangle(x, y, right, top);
        }

        /// <summary>
        /// Gets the pixel size through System.Drawing; the bitmap is disposed before AddImage opens
        /// the file again.
        /// </summary>
        private static Size LoadImageSize(string fullFileName)
        {
            using (var image = new Bitmap(fullFileName))
            {
                return image.Size;
            }
        }

        /// <summary>
        /// True if the raw pixel size fits inside the printable area in either orientation. For
        /// example, a tall image that fits only when turned still counts as smaller.
        /// </summary>
        private static bool IsImageSmallerThanPage(Size imageSize, float margin)
        {
            var pageHeight = configuration.DefaultPaperSize.GetHeight(dpi, true) - (2 * margin);
            var pageWidth = configuration.DefaultPaperSize.GetWidth(dpi, true) - (2 * margin);
            return imageSize.Height < pageHeight && imageSize.Width < pageWidth ||
                   imageSize.Height < pageWidth && imageSize.Width < pageHeight;
        }

        private static bool IsImageLandscape(Size imageSize)
        {
            return imageSize.Width > imageSize.Height;
        }

        /// <summary>
        /// True only for images wider than tall whose corrected width exceeds the printable width
        /// of the paper with the flag false. Square and portrait images never take the rotated
        /// path.
        /// </summary>
        private static bool PrintLandscape(Size imageSize, float margin)
        {
            if (IsImageLandscape(imageSize))
            {
                var pageWidth = (configuration.DefaultPaperSize.GetWidth(dpi, false)) - (2 * margin);
                var imageWidth = imageSize.Width * imageResolutionCorrection;
                if (pageWidth < imageWidth)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds the relative "Fonts" folder as a source, then loads fonts so FindFont in
        /// SetFontFileName can resolve names from it.
        /// </summary>
        private static void LoadCustomFonts()
        {
            FontRepository.Sources.Add(new FolderFontSource("Fonts"));
            FontRepository.LoadFonts();
        }

        private static void SetFontFileName(this TextState textState, string fontName)
        {
            try
            {
                textState.Font = FontRepository.FindFont(fontName);
            }
            catch (Exception)
            {
                //it's just a memory optimization and not a critical error
                //when this exception would be thrown we put default sans font family
            }
        }

        /// <summary>
        /// The default unless UseOptions finds the "asposePlainTextFont" key. It is static, so the
        /// last UseOptions call applies to every converter.
        /// </summary>
        private static string plainTextFont = "Arial Unicode MS";
    }
}
