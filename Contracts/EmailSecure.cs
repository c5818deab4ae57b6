/*
 * Gives three settings for secure email: off, on, or automatic.
 */
namespace Contracts
{
    public enum EmailSecure
    {
        False,
        True,
        Auto
    }
}
