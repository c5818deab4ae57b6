/*
 * Outcome of checking who sent a document, including duplicate matches.
 */
namespace Contracts
{
    public enum AuthenticationResult
    {
        Accepted,
        Refused,
        ConnectionFailure,
        DuplicateUser
    }
}
