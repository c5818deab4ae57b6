/*
 * Converts workbooks to PDF through an Excel COM application whose lifetime the base class
 * manages. The application is created hidden with screen updating and alerts off; each workbook is
 * opened read-only, exported as PDF and closed without saving, and the thread culture is set to
 * en-US before each conversion. A COM error quits the application once the workbook is closed, so
 * the next call creates a new instance.
 */
namespace Converters.MicrosoftOffice2010
{
    using System;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Threading;

    using Microsoft.Office.Interop.Excel;

    using NLog;

    using Type = System.Type;

    internal class ExcelConvertProcessor : ConvertProcessor
    {
        public ExcelConvertProcessor(int excelIdleLifeTime)
        {
            // Its own mutex name keeps Excel conversions serialized separately from Word and
            // PowerPoint ones.
            Initialize(excelIdleLifeTime, "Torletec.Excel.Mutex", "Excel", LogManager.GetCurrentClassLogger());
        }

        protected override object CreateApplication()
        {
            // Creates the COM class by CLSID and casts it to the Excel interop Application; the
            // cast throws if the object does not implement it.
            Type excelAppType = Type.GetTypeFromCLSID(new Guid("{00024500-0000-0000-C000-000000000046}"));
            var excelApp = (Application)Activator.CreateInstance(excelAppType);
            excelApp.Visible = false;
            excelApp.ScreenUpdating = false;
            // With alerts off, Excel takes default answers instead of showing dialogs that an
            // invisible instance could not get past.
            excelApp.DisplayAlerts = false;
            return excelApp;
        }

        protected override void QuitApplication()
        {
            Application excelApp = CastExcelApplication();
            excelApp.Quit();
        }

        protected override bool ConvertToPdf(string inputFile, string outputFile)
        {
            Application excelApp = CastExcelApplication();
            Workbook document = null;
            bool quitForced = false;
            try
            {
                // Positional arguments: UpdateLinks false, ReadOnly true, AddToMru false (13th)
                // and CorruptLoad normal (15th); the rest are left to Excel.
                document = excelApp.Workbooks.Open(inputFile,
                    false, true, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, false,
                    Type.Missing, XlCorruptLoad.xlNormalLoad);

                document.Activate();

                // Only type and file name are given; quality, print areas, page range and the
                // other options keep Excel's defaults.
                document.ExportAsFixedFormat(
                    XlFixedFormatType.xlTypePDF,
                    outputFile,
                    Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing);

                return true;
            }
            catch (COMException comException)
            {
                // Only COM errors mark the application for quitting; any other exception reaches
                // ConvertFileToPdf's handler and the application stays alive.
                quitForced = true;
                Logger.Error(comException, "Error during Excel conversion.");
                ConversionError = "Unsuccessful Excel conversion " + comException.Message;
                return false;
            }
            finally
            {
                if (document != null)
                {
                    // Runs on success and failure, closing without saving so no workbook stays
                    // open in a reused application.
                    document.Close(false, Type.Missing, Type.Missing);
                    Marshal.FinalReleaseComObject(document);
                }

                if (quitForced)
                {
                    // Runs after the workbook is closed and released, so the application is quit
                    // with no workbook still referenced.
                    CommonQuitApp();
                }
            }
        }

        protected override void SetEnviromentBeforeConverting()
        {
            // Changes only the thread culture; ConvertFileToPdf restores the previous one
            // afterwards.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
        }

        /// <summary>
        /// Throws ArgumentException when application is null or not Excel; ConvertFileToPdf catches
        /// it and reports a failed conversion.
        /// </summary>
        private Application CastExcelApplication()
        {
            var excelApp = application as Application;
            if (excelApp == null)
            {
                throw new ArgumentException("Passed object is not Excel application.");
            }

            return excelApp;
        }
    }
}
