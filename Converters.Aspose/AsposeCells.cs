/*
 * Converts spreadsheet files to PDF with Aspose.Cells. SetConversionMethods stores the
 * configuration in a static field and maps each listed extension to ConvertDocument, so it has to
 * run before any conversion. ConvertDocument loads the workbook and removes sparklines that fail a
 * test render. It then sets the configured paper size, for CSV input only, and saves the workbook
 * as PDF.
 */
using Aspose.Cells;
using Aspose.Cells.Charts;
using Aspose.Cells.Rendering;

using Configuration;
using Contracts;
using System.Collections.Generic;
using System.IO;
using System.Drawing.Imaging;
using System.Linq;
using System;

namespace Converters.Aspose
{
    public class AsposeCells
    {
        /// <summary>
        /// Split on commas and trimmed at registration, so the spaces after the commas never end up
        /// in the dictionary keys.
        /// </summary>
        private const string supportedExtensions = ".xls, .csv, .xlsx, .xlsm, .xlsb, .xltx, .xltm, .ods";
        private static IConfiguration configuration;

        public static void SetConversionMethods(Dictionary<string, Action<DocumentToPrint>> conversionMethods, IConfiguration mpsConfiguration)
        {
            configuration = mpsConfiguration;

            foreach (var ext in supportedExtensions.Split(','))
                conversionMethods[ext.Trim()] = ConvertDocument;

            CellsHelper.FontDirs.Insert(0, "Fonts");
        }

        private static void ConvertDocument(DocumentToPrint document)
        {
            var workbook = new Workbook(document.FullFileName);

            RemoveSparkLinesCausingException(workbook);

            // The comparison is case-sensitive, so a file ending in ".CSV" keeps the paper size
            // its sheets already have. Other formats also keep their own page setup.
            if (Path.GetExtension(document.FullFileName) == ".csv")
            {
                foreach (var sheet in workbook.Worksheets)
                {
                    sheet.PageSetup.PaperSize = configuration.DefaultPaperSize == PaperSize.A4 ? PaperSizeType.PaperA4 : PaperSizeType.PaperLetter;
                }
            }

            workbook.Save(document.ConvertedFileName, SaveFormat.Pdf);
        }

        private static void RemoveSparkLinesCausingException(Workbook workbook)
        {
            foreach (var worksheet in workbook.Worksheets)
            {
                foreach (var sparklineGroup in worksheet.SparklineGroupCollection)
                {
                    // ToList copies the failing sparklines first, so removing them does not change
                    // the collection being enumerated.
                    foreach (var sparkline in sparklineGroup.SparklineCollection.Where(SparkLineCausesException).ToList())
                    {
                        sparklineGroup.SparklineCollection.Remove(sparkline);
                    }
                }
            }
        }

        /// <summary>
        /// Renders the sparkline to an in-memory bitmap as a test; any exception marks it for
        /// removal.
        /// </summary>
        private static bool SparkLineCausesException(Sparkline sparkLine)
        {
            var imageOptions = new ImageOrPrintOptions
            {
                ChartImageType = ImageFormat.MemoryBmp
            };

            try
            {
                sparkLine.ToImage(imageOptions);
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
