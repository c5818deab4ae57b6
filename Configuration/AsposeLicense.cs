/*
 * Turns on the Aspose licences for the PDF, Slides, Email, Words and Cells libraries from one
 * licence file embedded in the assembly. Activate runs the five setters in parallel. Each setter
 * opens its own resource stream, so no stream is shared between threads. Any failure ends up as a
 * single false result plus a logged error.
 */
using Aspose.Cells;
using Aspose.Email;
using Aspose.Pdf;
using Aspose.Slides;
using Aspose.Words;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Contracts;
using SlidesLicense = Aspose.Slides.License;
using PdfLicense = Aspose.Pdf.License;
using WordsLicense = Aspose.Words.License;
using EmailLicense = Aspose.Email.License;
using CellsLicense = Aspose.Cells.License;
using NLog;

namespace Configuration
{
    /// <summary>
    /// Bool-returning licence activator; the caller decides what to do when it returns false.
    /// </summary>
    public class AsposeLicense : IAsposeLicense
    {
        /// <summary>
        /// Returns true only when all five setters finished without throwing.
        /// </summary>
        public bool Activate()
        {
            try
            {
                // Parallel.Invoke waits for every action and wraps any exceptions in one
                // AggregateException, which the catch below handles.
                Parallel.Invoke(SetPdfLicense,
                    SetSlidesLicense,
                    SetEmailLicense,
                    SetWordsLicense,
                    SetCellsLicense);
                return true;
            }
            catch (Exception exception)
            {
                // The message says the service stops, but the only action here is returning false.
                logger.Error(exception, "Failed to activate Aspose license, stopping service.");
                return false;
            }
        }

        /// <summary>
        /// Each setter creates its own stream and disposes it after SetLicense, because a single
        /// stream could not be read by parallel callers.
        /// </summary>
        private void SetEmailLicense()
        {
            using (var stream = GetAsposeLicense())
            {
                var license = new EmailLicense();
                license.SetLicense(stream);
            }
        }

        private void SetWordsLicense()
        {
            using (var stream = GetAsposeLicense())
            {
                var license = new WordsLicense();
                license.SetLicense(stream);
            }
        }

        private void SetCellsLicense()
        {
            using (var stream = GetAsposeLicense())
            {
                var license = new CellsLicense();
                license.SetLicense(stream);
            }
        }

        private void SetSlidesLicense()
        {
            using (var stream = GetAsposeLicense())
            {

                var license = new SlidesLicense();
                license.SetLicense(stream);
            }
        }

        private void SetPdfLicense()
        {
            using (var stream = GetAsposeLicense())
            {
                var license = new PdfLicense();
                license.SetLicense(stream);
            }
        }

        /// <summary>
        /// GetManifestResourceStream returns null when no resource has the given name.
        /// </summary>
        private Stream GetAsposeLicense()
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(asposeEmbeddedLicense);
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// A manifest resource name is the default namespace plus the folder path, joined with
        /// dots.
        /// </summary>
        private const string asposeEmbeddedLicense = "Configuration.Licenses.Aspose.Total.Product.Family.lic";
    }
}
