// Stand-in for the Excel part of the Office interop assemblies: only the interfaces and enum
// members that 017's ExcelConvertProcessor calls. No implementation: Excel is a host program that
// is not on this machine, so creating its COM class fails before any of these are used.
namespace Microsoft.Office.Interop.Excel
{
    public interface Application
    {
        bool Visible { get; set; }

        bool ScreenUpdating { get; set; }

        bool DisplayAlerts { get; set; }

        Workbooks Workbooks { get; }

        void Quit();
    }

    public interface Workbooks
    {
        Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password,
            object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter,
            object Editable, object Notify, object Converter, object AddToMru, object Local,
            object CorruptLoad);
    }

    public interface Workbook
    {
        void Activate();

        void ExportAsFixedFormat(XlFixedFormatType Type, object Filename, object Quality,
            object IncludeDocProperties, object IgnorePrintAreas, object From, object To,
            object OpenAfterPublish, object FixedFormatExtClassPtr);

        void Close(object SaveChanges, object Filename, object RouteWorkbook);
    }

    public enum XlFixedFormatType
    {
        xlTypePDF
    }

    public enum XlCorruptLoad
    {
        xlNormalLoad
    }
}
