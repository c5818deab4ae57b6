// Stand-in for Aspose.Words (with .Fonts and .Loading): only the members that the converters call.
// There is no renderer: opening a document from a file and saving it throw NotSupportedException.
// Settings (load options, font sources, page setup, the interruption token) just keep their values.
using System.Collections.Generic;
using Aspose.Words.Fonts;
using Aspose.Words.Loading;

namespace Aspose.Words
{
    public enum SaveFormat
    {
        Pdf
    }

    public enum LoadFormat
    {
        Auto,
        Mhtml
    }

    public enum PaperSize
    {
        A4,
        Letter
    }

    public class LoadOptions
    {
        public LoadFormat LoadFormat { get; set; } = LoadFormat.Auto;
        public IResourceLoadingCallback ResourceLoadingCallback { get; set; }
    }

    public class PageSetup
    {
        public PaperSize PaperSize { get; set; } = PaperSize.Letter;
    }

    public class Section
    {
        public PageSetup PageSetup { get; } = new PageSetup();
    }

    public class SectionCollection : List<Section>
    {
    }

    public class Document
    {
        public Document(string fileName)
        {
            throw StandIn.NoRenderer("Aspose.Words");
        }

        public Document(string fileName, LoadOptions loadOptions)
        {
            throw StandIn.NoRenderer("Aspose.Words");
        }

        public SectionCollection Sections { get; } = new SectionCollection();

        public void Save(string fileName, SaveFormat saveFormat)
        {
            throw StandIn.NoRenderer("Aspose.Words");
        }
    }

    /// <summary>
    /// Keeps whether it was bound and interrupted; there is no work here that it could stop.
    /// </summary>
    public class InterruptionToken
    {
        private bool bound;
        private bool interrupted;

        public void BindToCurrentThread()
        {
            bound = true;
        }

        public void Interrupt()
        {
            interrupted = true;
        }
    }
}

namespace Aspose.Words.Loading
{
    public enum ResourceLoadingAction
    {
        Default,
        Skip
    }

    public class ResourceLoadingArgs
    {
        internal ResourceLoadingArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
    }

    public interface IResourceLoadingCallback
    {
        ResourceLoadingAction ResourceLoading(ResourceLoadingArgs args);
    }
}

namespace Aspose.Words.Fonts
{
    public abstract class FontSourceBase
    {
    }

    public class FolderFontSource : FontSourceBase
    {
        private readonly string folderPath;
        private readonly bool scanSubfolders;

        public FolderFontSource(string folderPath, bool scanSubfolders)
        {
            this.folderPath = folderPath;
            this.scanSubfolders = scanSubfolders;
        }
    }

    public class FontSettings
    {
        private FontSourceBase[] sources = new FontSourceBase[0];

        public static FontSettings DefaultInstance { get; } = new FontSettings();

        public FontSourceBase[] GetFontsSources()
        {
            return (FontSourceBase[])sources.Clone();
        }

        public void SetFontsSources(FontSourceBase[] sources)
        {
            this.sources = (FontSourceBase[])sources.Clone();
        }
    }
}
