/*
 * Names three mail access kinds; their values run 0 to 2 in declaration order.
 */
namespace Configuration
{
    public enum EmailSourceTypes
    {
        Imap,
        Pop3,
        Exchange
    }
}
