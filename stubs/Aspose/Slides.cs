// Stand-in for Aspose.Slides (with .Export): only the members that the converters call.
// There is no renderer: opening a presentation and saving it throw NotSupportedException.
// The external font folders and the slide size just keep their values.
using System;
using System.Collections.Generic;
using System.Drawing;
using Aspose.Slides.Export;

namespace Aspose.Slides
{
    public enum SlideOrienation
    {
        Landscape,
        Portrait
    }

    public enum SlideSizeScaleType
    {
        DoNotScale,
        EnsureFit
    }

    public static class FontsLoader
    {
        private static readonly List<string> externalFontFolders = new List<string>();

        public static void LoadExternalFonts(string[] folders)
        {
            externalFontFolders.AddRange(folders);
        }
    }

    public class SlideSize
    {
        public SlideOrienation Orientation { get; set; } = SlideOrienation.Landscape;
        public SizeF Size { get; private set; } = new SizeF(720, 540);
        private SlideSizeScaleType scaleType = SlideSizeScaleType.DoNotScale;

        public void SetSize(float width, float height, SlideSizeScaleType scaleType)
        {
            Size = new SizeF(width, height);
            this.scaleType = scaleType;
            Orientation = width >= height ? SlideOrienation.Landscape : SlideOrienation.Portrait;
        }
    }

    public class Presentation : IDisposable
    {
        public Presentation(string fileName)
        {
            throw StandIn.NoRenderer("Aspose.Slides");
        }

        public SlideSize SlideSize { get; } = new SlideSize();

        public void Save(string fileName, SaveFormat format)
        {
            throw StandIn.NoRenderer("Aspose.Slides");
        }

        public void Dispose()
        {
        }
    }
}

namespace Aspose.Slides.Export
{
    public enum SaveFormat
    {
        Pdf
    }
}
