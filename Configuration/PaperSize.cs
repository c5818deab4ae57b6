/*
 * Paper sizes; SafeQConfiguration matches their names case-insensitively and falls back to A4.
 */
namespace Configuration
{
    public enum PaperSize
    {
        A4,
        A3,
        Letter,
        Ledger
    }
}
