/*
 * Converts presentations to PDF through a PowerPoint COM application whose lifetime the base class
 * manages. The application is created with alerts and the document information panel off; each
 * presentation is opened without a window, saved as PDF with TrueType fonts embedded, then closed.
 * A COM error quits the application after the presentation is closed, so the next call creates a
 * new one; the thread culture is left unchanged.
 */
namespace Converters.MicrosoftOffice2010
{
    using System;
    using System.Runtime.InteropServices;

    using Microsoft.Office.Core;
    using Microsoft.Office.Interop.PowerPoint;

    using NLog;

    using Type = System.Type;

    internal class PowerPointConvertProcessor : ConvertProcessor
    {
        public PowerPointConvertProcessor(int powerPointIdleLifeTime)
        {
            // Its own mutex name keeps PowerPoint conversions serialized separately from Word and
            // Excel ones.
            Initialize(powerPointIdleLifeTime, "Torletec.PowerPoint.Mutex", "PowerPoint", LogManager.GetCurrentClassLogger());
        }

        protected override object CreateApplication()
        {
            // Creates the COM class by CLSID and casts it to the PowerPoint interop Application;
            // the cast throws if the object does not implement it.
            Type powerPointType = Type.GetTypeFromCLSID(new Guid("{91493441-5A91-11CF-8700-00AA0060263B}"));
            var powerPointApp = (Application)Activator.CreateInstance(powerPointType);
            powerPointApp.DisplayAlerts = PpAlertLevel.ppAlertsNone;
            powerPointApp.DisplayDocumentInformationPanel = false;
            return powerPointApp;
        }

        protected override void QuitApplication()
        {
            Application powerPointApp = CastPowerPointApplication();
            powerPointApp.Quit();
        }

        protected override bool ConvertToPdf(string inputFile, string outputFile)
        {
            Application powerPointApp = CastPowerPointApplication();
            Presentation document = null;
            bool quitForced = false;
            try
            {
                // Arguments are ReadOnly, Untitled and WithWindow, all msoFalse, so the
                // presentation opens without a window.
                document = powerPointApp.Presentations.Open(inputFile, MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoFalse);
                // Saving with the PDF file type writes the PDF; msoCTrue asks for TrueType fonts
                // to be embedded.
                document.SaveAs(outputFile, PpSaveAsFileType.ppSaveAsPDF, MsoTriState.msoCTrue);

                return true;
            }
            catch (COMException comException)
            {
                // Only COM errors force a quit; other exceptions go to ConvertFileToPdf's handler
                // and the application stays alive.
                quitForced = true;
                Logger.Error(comException, "Error during Power Point conversion.");
                ConversionError = "Unsuccessful Power Point conversion " + comException.Message;
                return false;
            }
            finally
            {
                if (document != null)
                {
                    // Closed whether or not the save succeeded, and before any forced quit.
                    document.Close();
                    Marshal.FinalReleaseComObject(document);
                }

                if (quitForced)
                {
                    CommonQuitApp();
                }
            }
        }

        /// <summary>
        /// Throws ArgumentException when application is null or not PowerPoint; ConvertFileToPdf
        /// catches it and reports a failed conversion.
        /// </summary>
        private Application CastPowerPointApplication()
        {
            var powerPointApp = application as Application;
            if (powerPointApp == null)
            {
                throw new ArgumentException("Passed object is not Power Point application.");
            }

            return powerPointApp;
        }
    }
}
