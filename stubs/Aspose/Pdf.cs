// Stand-in for Aspose.Pdf (with .Text): only the members that the converters call.
// There is no renderer: opening a document from a file, converting it and saving it throw
// NotSupportedException. Pages, paragraphs, page sizes and fonts built in memory just keep values.
using System;
using System.Collections.Generic;
using Aspose.Pdf.Text;

namespace Aspose.Pdf
{
    public enum PdfFormat
    {
        PDF_A_1A
    }

    public enum Rotation
    {
        None,
        on90,
        on180,
        on270
    }

    public abstract class LoadOptions
    {
    }

    public class XslFoLoadOptions : LoadOptions
    {
    }

    public class PclLoadOptions : LoadOptions
    {
    }

    public class SvgLoadOptions : LoadOptions
    {
    }

    public class XpsLoadOptions : LoadOptions
    {
    }

    public class EpubLoadOptions : LoadOptions
    {
    }

    public class PdfFormatConversionOptions
    {
        private readonly PdfFormat format;

        public PdfFormatConversionOptions(PdfFormat format)
        {
            this.format = format;
        }
    }

    public class Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public class Rectangle
    {
        public Rectangle(double llx, double lly, double urx, double ury)
        {
            LLX = llx;
            LLY = lly;
            URX = urx;
            URY = ury;
        }

        public double LLX { get; private set; }
        public double LLY { get; private set; }
        public double URX { get; private set; }
        public double URY { get; private set; }

        public Point Center()
        {
            return new Point((LLX + URX) / 2, (LLY + URY) / 2);
        }

        /// <summary>
        /// Turns the rectangle about its centre: a quarter turn swaps its width and height.
        /// </summary>
        public void Rotate(Rotation rotation)
        {
            if (rotation != Rotation.on90 && rotation != Rotation.on270)
                return;
            var center = Center();
            var halfWidth = (URX - LLX) / 2;
            var halfHeight = (URY - LLY) / 2;
            LLX = center.X - halfHeight;
            URX = center.X + halfHeight;
            LLY = center.Y - halfWidth;
            URY = center.Y + halfWidth;
        }
    }

    /// <summary>
    /// Page size in points; A4 portrait until set.
    /// </summary>
    public class PageInfo
    {
        public double Width { get; set; } = 595;
        public double Height { get; set; } = 842;
        public bool IsLandscape { get; set; }
    }

    public abstract class BaseParagraph
    {
    }

    public class Paragraphs : List<BaseParagraph>
    {
    }

    public class Page
    {
        public PageInfo PageInfo { get; } = new PageInfo();
        public Paragraphs Paragraphs { get; } = new Paragraphs();
        public Rotation Rotate { get; set; } = Rotation.None;

        public Rectangle Rect => new Rectangle(0, 0, PageInfo.Width, PageInfo.Height);

        /// <summary>
        /// Keeps nothing: there is no renderer that would draw the image.
        /// </summary>
        public void AddImage(string fileName, Rectangle rectangle)
        {
        }
    }

    public class PageCollection : List<Page>
    {
        public Page Add()
        {
            var page = new Page();
            Add(page);
            return page;
        }
    }

    public class Document : IDisposable
    {
        public Document()
        {
        }

        public Document(string fileName)
        {
            throw StandIn.NoRenderer("Aspose.Pdf");
        }

        public Document(string fileName, LoadOptions options)
        {
            throw StandIn.NoRenderer("Aspose.Pdf");
        }

        public PageCollection Pages { get; } = new PageCollection();
        public PageInfo PageInfo { get; } = new PageInfo();

        public void Convert(PdfFormatConversionOptions options)
        {
            throw StandIn.NoRenderer("Aspose.Pdf");
        }

        public void Save(string fileName)
        {
            throw StandIn.NoRenderer("Aspose.Pdf");
        }

        public void Dispose()
        {
        }
    }
}

namespace Aspose.Pdf.Text
{
    public class Font
    {
        private readonly string fontName;

        internal Font(string fontName)
        {
            this.fontName = fontName;
        }
    }

    public abstract class FontSource
    {
    }

    public class FolderFontSource : FontSource
    {
        private readonly string folderPath;

        public FolderFontSource(string folderPath)
        {
            this.folderPath = folderPath;
        }
    }

    /// <summary>
    /// Keeps the font sources; FindFont hands back a font of the name asked for.
    /// </summary>
    public static class FontRepository
    {
        public static List<FontSource> Sources { get; } = new List<FontSource>();

        /// <summary>
        /// Does nothing in this stub, so the folders added to Sources are never read; Aspose.Pdf
        /// loads the fonts of its sources here.
        /// </summary>
        public static void LoadFonts()
        {
        }

        /// <summary>
        /// Any name gives a font in this stub, even one that no source holds, unlike Aspose.Pdf,
        /// which throws FontNotFoundException for a font it cannot find.
        /// </summary>
        public static Font FindFont(string fontName)
        {
            return new Font(fontName);
        }
    }

    public class TextState
    {
        public Font Font { get; set; }
    }

    public class TextFragment : BaseParagraph
    {
        private readonly string text;

        public TextFragment(string text)
        {
            this.text = text;
        }

        public TextState TextState { get; } = new TextState();
    }
}
