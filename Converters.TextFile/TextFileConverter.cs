/*
 * Turns a .txt file into a PDF next to it, where each line of text becomes its own paragraph. The
 * text encoding is taken from the document if it is set, and otherwise from the injected detector.
 * The font is Arial from the system fonts folder, or the library's default font if Arial cannot be
 * loaded. The result is a new DocumentToPrint for the PDF, marked as a successful conversion.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Contracts;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Converters.TextFile
{
    public class TextFileConverter : DocumentConverter
    {
        private readonly IEncodingDetector encodingDetector;

        public override string ConverterName => "textFile";

        public override bool FormatSupported(string extension)
        {
            // The check is exact and case-sensitive, so ".TXT" is not supported.
            return extension == ".txt";
        }

        public TextFileConverter(IEncodingDetector encodingDetector)
        {
            this.encodingDetector = encodingDetector;
        }

        public override DocumentToPrint ConvertToPdf(DocumentToPrint document)
        {
            string fileName = document.FullFileName;
            // For example, "C:\in\notes.txt" becomes "C:\in\notes.pdf"; FileMode.Create overwrites
            // any file already there.
            string targetDocumentName = Path.ChangeExtension(fileName, ".pdf");

            using (var fileStream = new FileStream(targetDocumentName, FileMode.Create, FileAccess.ReadWrite))
            {
                var textDocument = new Document();
                PdfWriter.GetInstance(textDocument, fileStream);
                textDocument.Open();

                // An encoding set on the document wins; the detector is only called when it is
                // null.
                var encoding = document.Encoding ?? encodingDetector.Detect(fileName);
                Font arialFont = GetUniversalFont();

                File.ReadAllLines(fileName, encoding)
                    .ToList()
                    .ForEach(line => { textDocument.Add(new Paragraph(line, arialFont)); });

                // Close finishes writing the PDF before the using block disposes the stream.
                textDocument.Close();
            }            

            return new DocumentToPrint(document.Username, targetDocumentName, document.Metadata,
                ConversionResult.Success, string.Empty, document, DocumentSourceType.Converted);
        }

        private static Font GetUniversalFont()
        {
            try
            {
                // IDENTITY_H lets Unicode characters from the file map to the font's glyphs.
                return new Font(BaseFont.CreateFont(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf"), BaseFont.IDENTITY_H, false));
            }
            catch (Exception)
            {
                // Any failure loading Arial falls back to the library's default base font.
                return new Font(BaseFont.CreateFont());
            }
        }
    }
}
