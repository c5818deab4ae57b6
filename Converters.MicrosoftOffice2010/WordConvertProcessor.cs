/*
 * Converts Word-readable documents to PDF through a Word COM application whose lifetime the base
 * class manages. The application is created hidden with screen updating off; each document is
 * opened read-only, exported as PDF/A-1 (UseISO19005_1) optimized for print with document
 * properties and no bookmarks, then closed without saving. A COM error quits the application after
 * the document is released, so the next call starts a new instance. The thread culture is not
 * changed.
 */
namespace Converters.MicrosoftOffice2010
{
    using System;
    using System.Runtime.InteropServices;

    using Microsoft.Office.Interop.Word;

    using NLog;

    using Type = System.Type;

    public class WordConvertProcessor : ConvertProcessor
    {
        public WordConvertProcessor(int wordIdleLifeTime)
        {
            // Its own mutex name keeps Word conversions serialized separately from Excel and
            // PowerPoint ones.
            Initialize(wordIdleLifeTime, "Torletec.Word.Mutex", "Word", LogManager.GetCurrentClassLogger());
        }

        protected override object CreateApplication()
        {
            // Creates the COM class by CLSID and casts it to the Word interop Application; the
            // cast throws if the object does not implement it.
            Type wordAppType = Type.GetTypeFromCLSID(new Guid("000209FF-0000-0000-C000-000000000046"));
            var wordApp = (Application)Activator.CreateInstance(wordAppType);
            wordApp.Visible = false;
            wordApp.ScreenUpdating = false;
            return wordApp;
        }

        protected override void QuitApplication()
        {
            Application wordApp = CastWordApplication();
            object missing = Type.Missing;
            // Word's Quit takes its optional arguments by ref, so Type.Missing is boxed in a local
            // and all three are left to Word.
            wordApp.Quit(ref missing, ref missing, ref missing);
        }

        protected override bool ConvertToPdf(string inputFile, string outputFile)
        {
            Application wordApp = CastWordApplication();
            Document document = null;
            bool quitForced = false;
            try
            {
                // Values are boxed into object locals because Documents.Open takes every argument
                // by ref.
                object fileName = inputFile;
                object missing = Type.Missing;
                object readOnly = true;
                object confirmConversions = false;
                object addToRecentFiles = false;
                // Positional: ConfirmConversions false, ReadOnly true, AddToRecentFiles false; the
                // remaining twelve arguments are left to Word.
                document = wordApp.Documents.Open(ref fileName, ref confirmConversions, ref readOnly,
                                                  ref addToRecentFiles, ref missing, ref missing, ref missing, ref missing,
                                                  ref missing, ref missing, ref missing, ref missing, ref missing,
                                                  ref missing, ref missing, ref missing);

                document.Activate();

                // Set up parameters for export to PDF
                document.ExportAsFixedFormat(
                    OutputFileName: outputFile,
                    ExportFormat: WdExportFormat.wdExportFormatPDF,
                    OpenAfterExport: false,
                    OptimizeFor: WdExportOptimizeFor.wdExportOptimizeForPrint,
                    Range: WdExportRange.wdExportAllDocument,
                    From: 0, To: 0,
                    Item: WdExportItem.wdExportDocumentContent,
                    IncludeDocProps: true,
                    KeepIRM: false,
                    CreateBookmarks: WdExportCreateBookmarks.wdExportCreateNoBookmarks,
                    DocStructureTags: false,
                    BitmapMissingFonts: false,
                    UseISO19005_1: true,
                    FixedFormatExtClassPtr: ref missing);
                return true;
            }
            catch (COMException comException)
            {
                // Only COM errors force a quit; other exceptions go to ConvertFileToPdf's handler
                // and the application stays alive.
                quitForced = true;
                Logger.Error(comException, "Error during Word conversion.");
                ConversionError = "Unsuccessful Word conversion " + comException.Message;
                return false;
            }
            finally
            {
                if (document != null)
                {
                    // False is passed as SaveChanges, so the document is closed without saving.
                    object doNotSaveChanges = false;
                    object missing = Type.Missing;
                    document.Close(ref doNotSaveChanges, ref missing, ref missing);
                    Marshal.FinalReleaseComObject(document);
                }

                if (quitForced)
                {
                    // Runs after the document is closed and released, so Word is quit with no
                    // document still referenced.
                    CommonQuitApp();
                }
            }
        }

        /// <summary>
        /// Throws ArgumentException when application is null or not Word; ConvertFileToPdf catches
        /// it and reports a failed conversion.
        /// </summary>
        private Application CastWordApplication()
        {
            var wordApp = application as Application;
            if (wordApp == null)
            {
                throw new ArgumentException("Passed object is not Word application.");
            }

            return wordApp;
        }
    }
}
