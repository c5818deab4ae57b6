/*
 * Records whether converting a document succeeded, failed, or has not been determined.
 */
namespace Contracts
{
    public enum ConversionResult
    {
        Unsuccesfull,
        Success,
        Unknown
    }
}
