/*
 * Abstracts connecting to and disconnecting from a remote share with credentials.
 */
namespace HotfolderSource
{
    public interface IRemoteFolderAuthenticator
    {
        void ConnectToRemote(string remoteUnc, string username, string password);
        void DisconnectRemote(string remoteUnc);
    }
}
