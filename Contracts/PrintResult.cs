/*
 * Result of sending a document to a printer.
 */
namespace Contracts
{
    public enum PrintResult
    {
        Success,
        Failure,
        ConnectionFailure
    }
}
