namespace Converters.LibreOffice
{
    using Contracts;
    using Converters.ImageMagick;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>Convert office documents using LibreOffice run headless.</summary>
    public class OoDocumentConverter : DocumentConverter
    {
        private static readonly HashSet<string> supportedExtensions = new HashSet<string> { ".doc", ".docx", ".dot", ".dotx", ".odt", ".ott", ".rtf", ".xls", ".xlsx", ".ods", ".ppt", ".pptx", ".odp" };
        private const string converterName = "libreOffice";
        private const string convertorBinaryFile = "LibreOffice/program/soffice.exe";
        private const string profileFolder = "LibreOffice/profile";

        private Fork conversionProcess;

        public override string ConverterName => converterName;

        public override bool Initialize(IConversionConfiguration conversionConfiguration)
        {
            // The tool is looked for relative to the working folder, like the bundled ImageMagick.
            if (!File.Exists(convertorBinaryFile))
            {
                logger.Warn($"LibreOffice was not found at [{Path.GetFullPath(convertorBinaryFile)}].");
                return false;
            }

            return base.Initialize(conversionConfiguration);
        }

        public override bool FormatSupported(string extension)
        {
            return supportedExtensions.Contains(extension);
        }

        protected override string ConvertOrReturnError(DocumentToPrint document)
        {
            conversionProcess = new Fork(convertorBinaryFile);
            string outputFile = document.ConvertedFileName;

            try
            {
                // The PDF is written into the output folder under the input's name, which is
                // the converted file name. A profile of its own keeps a LibreOffice already
                // running for the same user from taking the request over and writing nothing.
                var exitCode = conversionProcess.Run("-env:UserInstallation=" + new System.Uri(Path.GetFullPath(profileFolder)).AbsoluteUri, "--headless", "--convert-to", "pdf", "--outdir", $"\"{Path.GetDirectoryName(outputFile)}\"", $"\"{document.FullFileName}\"");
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

        protected override void TerminateConversion(bool log)
        {
            conversionProcess?.Terminate();
        }
    }
}
