/*
 * Runs conversion to PDF end to end on real tools. Converter writes the shipped conversion.config,
 * optionally changed by a regex, into a WorkingFolder, links convert and soffice where the
 * converters look, and resolves the aggregate converter from the Windsor installers with settings
 * from HotfolderAndCleanupTests.Settings. Spooled puts an input file in Spool, and the tests call
 * Initialize and then ConvertToPdf. Outcomes are read back from the result, the captured log and
 * the PDF's text through Ghostscript. The OfficeDocuments fixture builds the Office inputs once
 * for the class with LibreOffice.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Configuration;
using Contracts;
using Converters;
using Microsoft.Win32;
using Xunit;

namespace MobilePrint.Tests
{
    /// <summary>
    /// Conversion to PDF through AggregateConverter as ConverterInstaller wires it, with the shipped
    /// conf/conversion.config and Debian's convert, soffice and gs linked where the converters look.
    /// </summary>
    public class ConversionTests : IClassFixture<ConversionTests.OfficeDocuments>
    {
        private static readonly string ShippedConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "conf", "conversion.config");
        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAADCAIAAAA7ljmRAAAAEElEQVQI12P8z4AATAy4OAAmdgEFL5rWTwAAAABJRU5ErkJggg==";
        private readonly OfficeDocuments documents;

        public ConversionTests(OfficeDocuments documents) => this.documents = documents;

        /// <summary>docx.docx, xlsx.xlsx and pptx.pptx, made once with LibreOffice, each holding "Hello" and its format.</summary>
        public class OfficeDocuments : IDisposable
        {
            /// <summary>
            /// A new Guid per fixture keeps runs from sharing the folder; Dispose deletes it with
            /// all its contents, the LibreOffice profile included.
            /// </summary>
            public readonly string Folder = Path.Combine(Path.GetTempPath(), "mps-docs-" + Guid.NewGuid().ToString("N"));

            public OfficeDocuments()
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(Path.Combine(Folder, "docx.txt"), "Hello docx");
                File.WriteAllText(Path.Combine(Folder, "xlsx.csv"), "Hello xlsx,1");
                File.WriteAllText(Path.Combine(Folder, "pptx.fodp"), "<office:document xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" " +
                    "xmlns:draw=\"urn:oasis:names:tc:opendocument:xmlns:drawing:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" " +
                    "xmlns:svg=\"urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0\" office:mimetype=\"application/vnd.oasis.opendocument.presentation\">" +
                    "<office:body><office:presentation><draw:page><draw:frame svg:x=\"2cm\" svg:y=\"2cm\" svg:width=\"10cm\" svg:height=\"3cm\">" +
                    "<draw:text-box><text:p>Hello pptx</text:p></draw:text-box></draw:frame></draw:page></office:presentation></office:body></office:document>");
                // soffice keeps each input's base name, so docx.txt becomes docx.docx, the names
                // Spooled looks for in Folder. The profile, given as a file URI, lies inside
                // Folder, away from the account's own profile, and Run waits for each conversion
                // before the next one starts.
                foreach (var (format, input) in new[] { ("docx", "docx.txt"), ("xlsx", "xlsx.csv"), ("pptx", "pptx.fodp") })
                    Run("soffice", $"-env:UserInstallation={new Uri(Path.Combine(Folder, "profile")).AbsoluteUri} --headless --convert-to {format} --outdir {Folder} {Path.Combine(Folder, input)}");
            }

            public void Dispose() => Directory.Delete(Folder, true);
        }

        private static string Run(string file, string arguments)
        {
            // Output is read to its end before WaitForExit, since waiting first can block once a
            // large output fills the pipe. Standard error is not redirected and the exit code is
            // not checked, so only the returned text or the files produced show success.
            var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 });
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// The txtwrite device with output file - prints the PDF's text to standard output; -q
        /// keeps the banner out of it, and -dNOPAUSE -dBATCH make gs exit after the last page.
        /// </summary>
        private static string PdfText(string pdf) => Run("gs", $"-q -dNOPAUSE -dBATCH -sDEVICE=txtwrite -sOutputFile=- \"{pdf}\"");

        /// <summary>The shipped conversion.config (edited by <paramref name="find"/> -> <paramref name="replace"/>) and the tool links in the working folder, and the aggregate resolved from the installers.</summary>
        private static IDocumentConverter Converter(WorkingFolder folder, out IConversionConfiguration settings, string find = null, string replace = null, bool linkOffice = true)
        {
            var config = File.ReadAllText(ShippedConfig);
            // Regex.Replace changes every match, not just the first; with find null the text is
            // written unchanged and replace is ignored. For example, find convert-by="iText" with
            // replace convert-by="" clears every iText entry.
            folder.File("conf/conversion.config", find == null ? config : Regex.Replace(config, find, replace));
            Run("ln", $"-s /usr/bin/convert {folder.File("ImageMagick/convert.exe")}");
            if (linkOffice)
                Run("ln", $"-s /usr/bin/soffice {folder.File("LibreOffice/program/soffice.exe")}");
            var container = new WindsorContainer();
            container.Register(Component.For<IConfiguration>().Instance(HotfolderAndCleanupTests.Settings(folder)));
            container.Install(new CommonInstaller(), new ConverterInstaller());
            settings = container.Resolve<IConversionConfiguration>();
            return container.Resolve<IDocumentConverter>();
        }

        private DocumentToPrint Spooled(WorkingFolder folder, string name, string encoding = null, byte[] content = null)
        {
            // Content is chosen in order: the given bytes, the PNG above for .png, a one-paragraph
            // iTextSharp PDF for .pdf, the fixture's Office file of that name, else the text Hello
            // plus the name, so a.txt holds Hello a.txt.
            var path = folder.File("Spool/" + name);
            if (content != null)
                File.WriteAllBytes(path, content);
            else if (name.EndsWith(".png"))
                File.WriteAllBytes(path, Convert.FromBase64String(Png));
            else if (name.EndsWith(".pdf"))
                using (var stream = File.Create(path))
                {
                    var pdf = new iTextSharp.text.Document();
                    iTextSharp.text.pdf.PdfWriter.GetInstance(pdf, stream);
                    pdf.Open();
                    pdf.Add(new iTextSharp.text.Paragraph("Hello pdf"));
                    pdf.Close();
                }
            else if (File.Exists(Path.Combine(documents.Folder, name)))
                File.Copy(Path.Combine(documents.Folder, name), path);
            else
                File.WriteAllText(path, "Hello " + name);
            return new DocumentToPrint("alice", path, new Metadata { User = "alice", FileName = name, Encoding = encoding });
        }

        /// <summary>
        /// Each row gives the spooled name, the converter the log must name, the text the PDF must
        /// hold (null for the image, which is checked by page count) and a config pattern to clear.
        /// Clearing convert-by="iText" in the fourth row sends the same a.png to
        /// ImageMagickConverter.
        /// </summary>
        [Theory]
        [InlineData("a.pdf", "NonConverter", "Hello pdf", null)]
        [InlineData("a.txt", "TextFileConverter", "Hello a.txt", null)]
        [InlineData("a.png", "iTextImageConverter", null, null)]
        [InlineData("a.png", "ImageMagickConverter", null, "convert-by=\"iText\"")]
        [InlineData("docx.docx", "OoDocumentConverter", "Hello docx", null)]
        [InlineData("xlsx.xlsx", "OoDocumentConverter", "Hello xlsx", null)]
        [InlineData("pptx.pptx", "OoDocumentConverter", "Hello pptx", null)]
        public void ShippedConfigurationConvertsEachFormatToPdfByItsConverter(string name, string converterType, string text, string droppedConverter)
        {
            using (var folder = new WorkingFolder())
            using (var log = new LogCapture())
            using (var converter = Converter(folder, out var settings, droppedConverter, "convert-by=\"\""))
            {
                var document = Spooled(folder, name);

                Assert.True(converter.Initialize(settings));
                var result = converter.ConvertToPdf(document);

                Assert.Equal((ConversionResult.Success, ""), (result.ConversionResult, result.LastErrorMessage));
                Assert.Same(document, result.OriginalDocument);
                // The PDF is the spooled path with .pdf as its extension; for a.pdf through
                // NonConverter that is the input path itself.
                Assert.Equal(Path.ChangeExtension(document.FullFileName, ".pdf"), result.FullFileName);
                Assert.True(log.Contains($"Selected converter [{converterType}]"));
                Assert.DoesNotContain(log.Lines, l => l.Contains("will not be converted"));
                if (text != null)
                    Assert.Contains(text, PdfText(result.FullFileName));
                else
                    Assert.Equal(1, new iTextSharp.text.pdf.PdfReader(result.FullFileName).NumberOfPages);
            }
        }

        /// <summary>
        /// The bytes are UTF-8. Told windows-1252, the converter reads each two-byte accented
        /// letter as two characters, é (C3 A9) giving Ã©, hence cafÃ© crÃ¨me. Told nothing, it has
        /// to recognise UTF-8 rather than use the server default.
        /// </summary>
        [Theory]
        [InlineData("windows-1252", "cafÃ© crÃ¨me")]
        [InlineData(null, "café crème")]
        public void TextIsReadInTheMetadataEncodingElseInTheDetectedOne(string metadataEncoding, string expected)
        {
            using (var folder = new WorkingFolder())
            using (var converter = Converter(folder, out var settings))
            {
                // UTF-8 without a byte order mark; the server's default encoding is windows-1252.
                var document = Spooled(folder, "menu.txt", metadataEncoding, Encoding.UTF8.GetBytes("Menu: café crème, crêpe, pâté, brûlée, déjà vu, naïve, façade.\n"));

                Assert.True(converter.Initialize(settings));

                Assert.Contains(expected, PdfText(converter.ConvertToPdf(document).FullFileName));
            }
        }

        /// <summary>
        /// The first row keeps the config and spools an unknown extension. The next two switch
        /// every libreOffice entry to aspose or msOffice. The last lowers every value="120000" to
        /// value="100", so LibreOffice overruns and the timeout message is given. Only the start of
        /// LastErrorMessage is compared.
        /// </summary>
        [Theory]
        [InlineData(null, null, "a.xyz", "File has unsupported Extension: .xyz")]
        [InlineData("convert-by=\"libreOffice\"", "convert-by=\"aspose\"", "docx.docx", "Unsuccessful aspose conversion")]
        [InlineData("convert-by=\"libreOffice\"", "convert-by=\"msOffice\"", "docx.docx", "Unsuccessful Word conversion")]
        [InlineData("value=\"120000\"", "value=\"100\"", "docx.docx", "Conversion did not finished before timeout.")]
        public void ConversionThatCannotBeDoneEndsUnsuccessfulWithItsReason(string find, string replace, string name, string message)
        {
            using (var folder = new WorkingFolder())
            using (var converter = Converter(folder, out var settings, find, replace))
            {
                var document = Spooled(folder, name);
                Assert.True(converter.Initialize(settings));

                var result = converter.ConvertToPdf(document);

                Assert.Equal(ConversionResult.Unsuccesfull, result.ConversionResult);
                Assert.StartsWith(message, result.LastErrorMessage);
                Assert.Equal(JobStatus.ConversionFailed, result.Status);
                // LibreOffice's launcher is ended at the timeout; its worker finishes on its own, before the folder goes.
                Net.WaitUntil(() => Run("pgrep", $"-f {folder.Path}") == "", 20000);
            }
        }

        /// <summary>
        /// true with Ghostscript succeeds as a.A.pdf; try without it succeeds and keeps a.pdf; true
        /// without it fails, though the name is still a.A.pdf; true with it fails on a spooled file
        /// that is not a PDF.
        /// </summary>
        [Theory]
        [InlineData("true", true, ConversionResult.Success, "a.A.pdf", null)]
        [InlineData("try", false, ConversionResult.Success, "a.pdf", null)]
        [InlineData("true", false, ConversionResult.Unsuccesfull, "a.A.pdf", null)]
        [InlineData("true", true, ConversionResult.Unsuccesfull, "a.A.pdf", "Hello, this is no PDF")]
        public void EnsurePdfAConvertsThroughRegisteredGhostscriptAndTryKeepsThePlainPdfWhenItFails(string ensurePdfA, bool ghostscriptPresent, ConversionResult expected, string resultName, string malformedContent)
        {
            // A version above any real installation, so GhostScriptFinder picks this entry.
            const string gpl = @"SOFTWARE\GPL Ghostscript", key = gpl + @"\99.00";
            using (var folder = new WorkingFolder())
            using (var converter = Converter(folder, out var settings, "key=\"ensurePdfA\" value=\"false\"", $"key=\"ensurePdfA\" value=\"{ensurePdfA}\""))
            {
                // GS_DLL points into the working folder's gs folder. The gswin64c.exe link beside
                // it is made only in rows where Ghostscript is present, so the registry entry
                // alone does not suffice.
                using (var ghostscript = Registry.LocalMachine.CreateSubKey(key))
                    ghostscript.SetValue("GS_DLL", folder.File("gs/gsdll64.dll"));
                try
                {
                    if (ghostscriptPresent)
                        Run("ln", $"-s /usr/bin/gs {folder.File("gs/gswin64c.exe")}");
                    var document = Spooled(folder, "a.pdf", content: malformedContent == null ? null : Encoding.ASCII.GetBytes(malformedContent));
                    Assert.True(converter.Initialize(settings));

                    var result = converter.ConvertToPdf(document);

                    Assert.Equal(expected, result.ConversionResult);
                    Assert.Equal(folder.File("Spool/" + resultName), result.FullFileName);
                    if (expected == ConversionResult.Success)
                        Assert.Contains("Hello pdf", PdfText(result.FullFileName));
                    else
                        Assert.StartsWith("Unsuccessfull PdfA/1a conversion", result.LastErrorMessage);
                    // pdfaid:part is the PDF/A identification in XMP metadata, searched for in the
                    // raw file; only the Ghostscript run on a real PDF writes it.
                    if (ghostscriptPresent && malformedContent == null)
                        Assert.Contains("pdfaid:part", File.ReadAllText(result.FullFileName));
                }
                finally
                {
                    // Runs even when an assertion fails. The test key is removed, and the GPL
                    // Ghostscript key goes too, but only when no other version key is left under
                    // it.
                    Registry.LocalMachine.DeleteSubKeyTree(key);
                    using (var rest = Registry.LocalMachine.OpenSubKey(gpl))
                        if (rest.SubKeyCount == 0)
                            Registry.LocalMachine.DeleteSubKey(gpl);
                }
            }
        }

        /// <summary>
        /// convert-by="\w+" matches each non-empty convert-by value and sets it to libreOffice.
        /// With soffice unlinked, no converter but pass-through can work, so Initialize gives false
        /// and logs the not found message.
        /// </summary>
        [Fact]
        public void InitializeFailsWhenOnlyPassThroughIsLeft()
        {
            using (var folder = new WorkingFolder())
            using (var log = new LogCapture())
            using (var converter = Converter(folder, out var settings, "convert-by=\"\\w+\"", "convert-by=\"libreOffice\"", linkOffice: false))
            {
                Assert.False(converter.Initialize(settings));
                Assert.True(log.Contains("LibreOffice was not found"));
            }
        }
    }
}
