using System.IO;

namespace RemoteProxies
{
    /// <summary>
    /// Implementation of IFileSystemWrapper using standard System.IO.FileStream.
    /// </summary>
    internal class FileSystemWrapper : IFileSystemWrapper
    {
        /// <summary>Open file into .Net FileStream.</summary>
        /// <exception cref="IOException">File does not exists and mode is FileMode.Open.</exception>
        /// <exception cref="FileNotFoundException">File does not exists.</exception>
        public Stream OpenFile(string path, FileMode mode, FileAccess access)
        {
            // The caller owns the returned stream and must dispose it, because it holds the OS
            // file handle until then.
            return new FileStream(path, mode, access);
        }
    }
}
