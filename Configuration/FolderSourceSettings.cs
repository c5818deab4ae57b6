/*
 * Describes a folder source to download from. It trims the host, defaults the interval to 1000,
 * and recognises a local host.
 */
namespace Configuration
{
    public class FolderSourceSettings
    {
        public string Host { get; }
        public string UserName { get; }
        public string Password { get; }
        public string Path { get; }
        public int DownloadInterval { get; }
        /// <summary>
        /// Uses exact, case-sensitive comparison after trimming, so LOCALHOST does not count.
        /// </summary>
        public bool IsLocalhost => Host == "127.0.0.1" || Host == "localhost";

        public FolderSourceSettings(string host, string userName, string password, string path, int? downloadInterval)
        {
            // A null host throws NullReferenceException here.
            Host = host.Trim();
            Password = password;
            UserName = userName;
            Path = path;
            DownloadInterval = downloadInterval ?? 1000;
        }

        internal FolderSourceSettings(FolderSourceElement folderSourceElement)
            : this(folderSourceElement.Host, folderSourceElement.UserName, folderSourceElement.Password, folderSourceElement.Path, folderSourceElement.DownloadInterval)
        { }
    }
}
