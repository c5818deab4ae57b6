/*
 * Base for document converters: Initialize reads the PDF/A mode and timeouts, then ConvertToPdf
 * runs the subclass's ConvertOrReturnError on a worker task under a timeout and wraps the outcome
 * in a new DocumentToPrint that keeps the input as its original. An empty error string from the
 * subclass means success. A successful result can then be made PDF/A-1a compliant, by a
 * Ghostscript process when a suitable registry installation is found and otherwise by Aspose. The
 * Ghostscript process is kept in a field so that Dispose can kill one that is still running.
 */
using Aspose.Pdf;
using Contracts;
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Converters
{
    /// <summary>
    /// Ancestor class for all document converters. 
    /// </summary>
    public abstract class DocumentConverter : IDocumentConverter
    {
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Option keys read from IConversionConfiguration.Options; the PDF/A option takes "true"
        /// for strict mode or "try" for best-effort mode.
        /// </summary>
        private const string pdfAOption = "ensurePdfA";
        private const string conversionTimeoutOption = "conversionTimeout";
        private const string pdfAConversionTimeoutOption = "pdfAConversionTimeout";

        private const string pdfAOptionTry = "try";

        /// <summary>
        /// Determine, if PDF/A-1a format is required for converted files (true/false).
        /// </summary>
        protected bool ensurePdfA;

        /// <summary>
        /// Determine, whether "ensurePdfA" can be applied in a "try harder fashion", thus printing will not be completely fail on last-mile conversion problems.
        /// </summary>
        protected bool tryEnsurePdfA;

        /// <summary>
        /// Default = -1. Timeout for conversion (-1 means infinite)
        /// </summary>
        protected int conversionTimeout = -1;

        /// <summary>
        /// Default = -1. Timeout for conversion to Pdf/A-1a (-1 means infinite)
        /// </summary>
        protected int pdfAConversionTimeout;

        /// <summary>
        /// PathWise Ghostscript location in the machine is stored here. Required for invoking "gswin32c.exe" or "gswin64c.exe"
        /// </summary>
        private GhostscriptInfo ghostScriptInfo;

        /// <summary>
        /// Executed ghostscript process.
        /// </summary>
        private Process ghostScript;

        /// <summary>
        /// AggregateConverter matches this against the configured converter names and uses it as a
        /// dictionary key, so duplicates among aggregated converters make its ToDictionary throw.
        /// </summary>
        public abstract string ConverterName { get; }

        /// <summary>
        /// Determines whether file format (presented by extension) is supported by given converter.
        /// </summary>
        public abstract bool FormatSupported(string extension);

        /// <summary>
        /// Initializes the converter.
        /// </summary>
        /// <returns>Boolean information, if the converter initialized without an error.</returns>
        public virtual bool Initialize(IConversionConfiguration conversionConfiguration)
        {
            // When the option is absent both flags keep their current values. When it is present,
            // any value other than "true" or "try" turns both off, so the two flags are never both
            // true.
            if (conversionConfiguration.Options.ContainsKey(pdfAOption))
            {

                // Lower-casing lets values such as "True" or "TRY" match.
                string pdfAOptionValue = conversionConfiguration.Options[pdfAOption].ToLowerInvariant();
                tryEnsurePdfA = (pdfAOptionValue == pdfAOptionTry);
                ensurePdfA = (pdfAOptionValue == bool.TrueString.ToLowerInvariant());
            }

            // A missing or non-positive timeout becomes -1, which Task.Wait and
            // Process.WaitForExit treat as an infinite wait.
            conversionTimeout = ParseTimeout(conversionConfiguration, conversionTimeoutOption);
            pdfAConversionTimeout = ParseTimeout(conversionConfiguration, pdfAConversionTimeoutOption);

            return true;
        }

        /// <summary>
        /// Returns the option's value in milliseconds when it is above zero. For example, "30000"
        /// gives 30000, and "0" logs a warning and gives -1. A value that is not an integer makes
        /// int.Parse throw, so Initialize throws instead of returning false.
        /// </summary>
        public static int ParseTimeout(IConversionConfiguration conversionConfiguration, string timeoutOption)
        {
            if (conversionConfiguration.Options.ContainsKey(timeoutOption))
            {
                int timeout = int.Parse(conversionConfiguration.Options[timeoutOption]);
                if (timeout > 0)
                {
                    return timeout;
                }
                logger.Warn($"Timeout [{timeoutOption}] is not positive number, using infinite timeout.");
            }

            return -1;
        }


        /// <summary>
        /// Convert file to pdf file.
        /// </summary>
        /// <returns>Successfully converted document</returns>
        public virtual DocumentToPrint ConvertToPdf(DocumentToPrint document)
        {
            // Blocks until the subclass finishes or the timeout passes. A timeout yields a
            // non-empty message and therefore an unsuccessful result.
            string conversionResult = ConvertOrReturnErrorWithTimeout(document, conversionTimeout);

            // The new document takes the input's ConvertedFileName as its path and keeps the input
            // as its original document.
            var pdfDocument = new DocumentToPrint(
                document.Username,
                document.ConvertedFileName,
                document.Metadata,
                conversionResult == string.Empty ? ConversionResult.Success : ConversionResult.Unsuccesfull,
                conversionResult,
                document,
                DocumentSourceType.Converted
            );

            if (pdfDocument.ConversionResult == ConversionResult.Success)
            {
                // PDF/A post-processing runs only after a successful conversion; failed results
                // are returned unchanged.
                if (ensurePdfA || tryEnsurePdfA)
                {
                    return ConvertToPdfA(pdfDocument);
                }

                return pdfDocument;
            }

            return pdfDocument;
        }

        /// <summary>
        /// Convert PDF to PDF/A-1a.
        /// </summary>
        /// <returns>Converted file. Original file if the conversion was not successfull.</returns>
        protected DocumentToPrint ConvertToPdfA(DocumentToPrint document)
        {
            // The PDF/A copy is written next to the source, e.g. report.pdf becomes report.A.pdf.
            string pdfAFilePath = Path.ChangeExtension(document.FullFileName, "A.pdf");

            try
            {
                logger.Debug($"Converting [{Path.GetFileName(document.FullFileName)}] to be PDF/A-1a compliant. Using [{(GhostScriptInstalled() ? "GhostScript" : "Aspose")}]");
                // Ghostscript is preferred when found. GhostScriptInstalled caches the lookup, so
                // only its first call searches the registry.
                var result = GhostScriptInstalled()
                    ? PdfAByGhostScript(document.FullFileName, pdfAFilePath)
                    : PdfAByAspose(document.FullFileName, pdfAFilePath);

                if (result)
                {
                    logger.Debug("PDF/A-1a compliant conversion successfully finished.");
                    return
                        new DocumentToPrint(
                              document.Username,
                              pdfAFilePath,
                              document.Metadata,
                              ConversionResult.Success,
                              string.Empty,
                              document,
                              DocumentSourceType.Converted);
                }
                else
                {
                    logger.Log(tryEnsurePdfA ? LogLevel.Warn : LogLevel.Error, "PDF/A-1a compliant conversion timeouted.");

                    // Strict mode reports failure with the PDF/A path. Try mode falls through to
                    // the pass-through result at the end.
                    if (ensurePdfA) // when not "try"
                    {
                        return new DocumentToPrint(
                             document.Username,
                             pdfAFilePath,
                             document.Metadata,
                             ConversionResult.Unsuccesfull,
                             "Conversion to PdfA/1a timed out.",
                             document,
                             DocumentSourceType.Converted
                           );
                    }
                }
            }
            catch (Exception e)
            {
                // Lands here when Ghostscript cannot start or exits non-zero, or when the Aspose
                // task throws, which Task.Wait wraps in an AggregateException.
                logger.Error(e, "Error during conversion to PDF/A-1a compliant file. Returning original file.");

                if (ensurePdfA) // when not "try"
                {
                    return new DocumentToPrint(
                             document.Username,
                             pdfAFilePath,
                             document.Metadata,
                             ConversionResult.Unsuccesfull,
                             "Unsuccessfull PdfA/1a conversion: " + e.Message,
                             document,
                             DocumentSourceType.Converted
                           );
                }
            }
            // Reached only in try mode after a timeout or an exception. The plain PDF is returned
            // as a success with no error message.
            logger.Info($"PDF/A-1a compliant conversion was not successfull, using nonconverted Pdf file because of \"{pdfAOption}\" is se to \"{pdfAOptionTry}\"");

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

        /// <summary>
        /// Check, whether GhostScript is installed in the machine.
        /// </summary>
        private bool GhostScriptInstalled()
        {
            // One-time lazy lookup. PdfAByGhostScript later reads the executable path and version
            // from this cached info.
            if (ghostScriptInfo == null)
            {
                ghostScriptInfo = GhostScriptFinder.Find();
            }

            return ghostScriptInfo.Installed;
        }

        /// <summary>
        /// Make given pdf file Pdf/A-1a compliant using Ghostscript.
        /// </summary>
        private bool PdfAByGhostScript(string originalFilePath, string convertedFilePath)
        {
            logger.Debug($"Using previously found Ghostscript version [{ghostScriptInfo.Version}] with executable [{ghostScriptInfo.PathToExecutable}].");
            // Ghostscript's pdfwrite device with -dPDFA=1 writes a PDF/A-1 file to
            // convertedFilePath, and -dNOPAUSE -dBATCH make it run without prompting and then
            // exit.
            ghostScript = new Process
            {
                StartInfo = {
                    FileName = ghostScriptInfo.PathToExecutable,
                    Arguments = $"-o - -dPDFACompatibilityPolicy=1 -dPDFA=1 -sOutputFile=\"{convertedFilePath}\" -sDEVICE=pdfwrite -dCompatibilityLevel=1.4 -dNOPAUSE -dBATCH \"{originalFilePath}\""
                }
            };
            if (!ghostScript.Start())
            {
                throw new ApplicationException("Cannot start GhostScript conversion.");
            }

            // On timeout the process is killed and false is returned; a non-zero exit code
            // throws.
            if (ghostScript.WaitForExit(pdfAConversionTimeout))
            {
                // The exit code must be read before Dispose releases the process. Clearing the
                // field tells Dispose that there is nothing left to kill.
                var exitCode = ghostScript.ExitCode;
                ghostScript.Dispose();
                ghostScript = null;
                if (exitCode != 0)
                {
                    throw new ApplicationException($"GhostScript conversion failed with exit code {exitCode}.");
                }
                return true;
            }
            // On timeout the still-running process is killed before it is released, and the field
            // is cleared as in the finished path.
            ghostScript.Kill();
            ghostScript.Dispose();
            ghostScript = null;
            return false;
        }

        /// <summary>
        /// Make given pdf file Pdf/A-1a compliant using Aspose.
        /// </summary>
        private bool PdfAByAspose(string originalFilePath, string convertedFilePath)
        {
            // Runs on a worker task so the conversion can be bounded by pdfAConversionTimeout. On
            // timeout Wait returns false but the task keeps running, and an exception inside it is
            // rethrown by Wait as an AggregateException.
            return Task.Run(() =>
            {
                var document = new Document(originalFilePath);
                var options = new PdfFormatConversionOptions(PdfFormat.PDF_A_1A);
                document.Convert(options);
                document.Save(convertedFilePath);
            }).Wait(pdfAConversionTimeout);
        }

        /// <summary>
        /// Waits up to conversionTimeout milliseconds for the subclass conversion; -1 means no
        /// limit.
        /// </summary>
        private string ConvertOrReturnErrorWithTimeout(DocumentToPrint document, int conversionTimeout)
        {
            var task = Task.Run(() => ConvertOrReturnError(document));

            // If ConvertOrReturnError throws, Wait rethrows the exception wrapped in an
            // AggregateException.
            if (!task.Wait(conversionTimeout))
            {
                logger.Warn($"Conversion of document [{document.FullFileName}] timed out. Trying to terminate.");
                // Subclasses may override this to stop their work. The base version only logs, so
                // the timed-out task keeps running in the background.
                TerminateConversion();
                // The timed-out task is replaced by a completed one that carries the error text,
                // so reading Result below does not block.
                task = Task.FromResult("Conversion did not finished before timeout.");
            }

            return task.Result;
        }

        /// <summary>
        /// Subclasses return an empty string on success or an error message on failure. This
        /// default reports every document as unsupported, and UnsupportedConverter uses it
        /// unchanged.
        /// </summary>
        protected virtual string ConvertOrReturnError(DocumentToPrint document)
        {
            return "File has unsupported Extension: " + document.GetFileExtensionForFileType();
        }

        /// <summary>
        /// Try to terminate conversion process if possible. Silent return otherwise.
        /// </summary>
        protected virtual void TerminateConversion(bool log = true)
        {
            // Dispose passes false so this message is not logged during shutdown.
            if (log)
            {
                logger.Debug("Cannot terminate conversion. It will naturally end in some time. It will not block other processing.");
            }
        }

        /// <summary>
        /// Stops any running conversion and any live Ghostscript process. Every exception is logged
        /// and swallowed, including one raised while logging.
        /// </summary>
        public virtual void Dispose()
        {
            try
            {
                TerminateConversion(false);
                ghostScript?.Kill();
            }
            catch (Exception e)
            {
                try
                {
                    logger?.Error(e, "Problem occured during converter disposing.");
                }
                catch
                {
                }
            }
        }
    }
}
