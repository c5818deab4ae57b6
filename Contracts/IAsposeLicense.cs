/*
 * Activate reports whether activating the library licence worked.
 */
namespace Contracts
{
    public interface IAsposeLicense
    {
        bool Activate();
    }
}
