// Stand-in for the PowerPoint and Office.Core parts of the Office interop assemblies: only the
// interfaces and enum members that 017's PowerPointConvertProcessor calls. No implementation:
// PowerPoint is a host program that is not on this machine, so creating its COM class fails
// before any of these are used.
namespace Microsoft.Office.Core
{
    public enum MsoTriState
    {
        msoFalse = 0,
        msoCTrue = 1
    }
}

namespace Microsoft.Office.Interop.PowerPoint
{
    using Microsoft.Office.Core;

    public interface Application
    {
        PpAlertLevel DisplayAlerts { get; set; }

        bool DisplayDocumentInformationPanel { get; set; }

        Presentations Presentations { get; }

        void Quit();
    }

    public interface Presentations
    {
        Presentation Open(string FileName, MsoTriState ReadOnly, MsoTriState Untitled, MsoTriState WithWindow);
    }

    public interface Presentation
    {
        void SaveAs(string FileName, PpSaveAsFileType FileFormat, MsoTriState EmbedTrueTypeFonts);

        void Close();
    }

    public enum PpAlertLevel
    {
        ppAlertsNone
    }

    public enum PpSaveAsFileType
    {
        ppSaveAsPDF
    }
}
