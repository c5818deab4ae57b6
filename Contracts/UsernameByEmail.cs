/*
 * Reply to looking up a user name by email address. Status records whether no user, one user or
 * several users matched. AuthenticationResult converts that reply into the shared authentication
 * outcome.
 */
namespace Contracts
{
    public class UsernameByEmail
    {
        public enum ReplyStatus
        {
            UserFound,
            NoUserFound,
            DuplicateUsers
        }

        public ReplyStatus Status;
        public string UserName;

        public AuthenticationResult AuthenticationResult
        {
            get
            {
                switch (Status)
                {
                    case ReplyStatus.DuplicateUsers:
                        return AuthenticationResult.DuplicateUser;
                    case ReplyStatus.UserFound:
                        return AuthenticationResult.Accepted;
                    // NoUserFound, and any other status, maps to Refused.
                    default:
                        return AuthenticationResult.Refused;
                }
            }
        }
    }
}
