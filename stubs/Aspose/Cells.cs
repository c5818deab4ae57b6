// Stand-in for Aspose.Cells (with .Charts and .Rendering): only the members that the converters call.
// There is no renderer: opening a workbook, saving it and drawing a sparkline throw
// NotSupportedException. The font folders and page setup just keep their values.
using System.Collections.Generic;
using System.Drawing;
using Aspose.Cells.Charts;
using Aspose.Cells.Rendering;

namespace Aspose.Cells
{
    public enum SaveFormat
    {
        Pdf
    }

    public enum PaperSizeType
    {
        PaperLetter,
        PaperA4
    }

    public static class CellsHelper
    {
        public static List<string> FontDirs { get; } = new List<string>();
    }

    public class PageSetup
    {
        public PaperSizeType PaperSize { get; set; } = PaperSizeType.PaperLetter;
    }

    public class Worksheet
    {
        public PageSetup PageSetup { get; } = new PageSetup();
        public List<SparklineGroup> SparklineGroupCollection { get; } = new List<SparklineGroup>();
    }

    public class Workbook
    {
        public Workbook(string fileName)
        {
            throw StandIn.NoRenderer("Aspose.Cells");
        }

        public List<Worksheet> Worksheets { get; } = new List<Worksheet>();

        public void Save(string fileName, SaveFormat saveFormat)
        {
            throw StandIn.NoRenderer("Aspose.Cells");
        }
    }
}

namespace Aspose.Cells.Charts
{
    public class SparklineGroup
    {
        public List<Sparkline> SparklineCollection { get; } = new List<Sparkline>();
    }

    public class Sparkline
    {
        public Bitmap ToImage(ImageOrPrintOptions options)
        {
            throw StandIn.NoRenderer("Aspose.Cells");
        }
    }
}

namespace Aspose.Cells.Rendering
{
    public class ImageOrPrintOptions
    {
        public System.Drawing.Imaging.ImageFormat ChartImageType { get; set; }
    }
}
