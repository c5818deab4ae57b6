/*
 * Abstractions for opening file streams, letting callers open files without touching the file
 * system directly.
 */
using System.IO;

namespace RemoteProxies
{
    interface IFileSystemWrapper
    {
        Stream OpenFile(string documentFullFileName, FileMode mode, FileAccess access);
    }

    interface IFileAccessor
    {
        bool TryOpenFile(string documentFullFileName, FileMode mode, FileAccess access, out Stream fileStream);
    }
}
