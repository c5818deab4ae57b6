using System;
using System.IO;
using System.Threading.Tasks;
using Configuration;
using NLog;

namespace RemoteProxies
{
    /// <summary>
    /// Wrapper class around System.IO.File with error recovery with delay for opening a file. 
    /// </summary>
    internal class FileAccessor : IFileAccessor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IConfiguration configuration;
        private readonly IFileSystemWrapper fileSystemWrapper;

        /// <param name="fileSystemWrapper">Implementation of FileStream opening.</param>
        public FileAccessor(IConfiguration configuration, IFileSystemWrapper fileSystemWrapper)
        {
            this.configuration = configuration;
            this.fileSystemWrapper = fileSystemWrapper;
        }


        /// <summary>Open file with possibility of number of attempts.</summary>
        public bool TryOpenFile(string path, FileMode mode, FileAccess access, out Stream fileStream)
        {
            fileStream = null;

            //< Avoid unnecessary calling properties more than once.
            int attempts = configuration.ErrorRecovery.FileReadAttempts;
            TimeSpan delay = TimeSpan.FromSeconds(configuration.ErrorRecovery.FileReadAttemptDelaySeconds);
            int cycles = 0;
            //>

            logger.Trace(string.Format("Attempting to open file [{0}] with possibility of retry [{1}] attempts with delay of  [{2}] seconds.", path, attempts, delay));

            while (cycles++ != attempts)
            {
                try
                {
                    fileStream = fileSystemWrapper.OpenFile(path, FileMode.Open, FileAccess.Read);
                    return true;
                }
                catch (IOException e) when (!(e is FileNotFoundException) && !(e is DirectoryNotFoundException)) // File is being used by another process.
                {
                    Task.Delay(delay).Wait();
                    logger.Error(e, string.Format("File [{0}] cannot be opened. Attempt [{1}/{2}]", path, cycles, attempts));

                    if (cycles == attempts)
                    {
                        logger.Error(string.Format("File [{0}] cannot be printed. No another attempts allowed.", path));
                    }
                }
                catch (Exception e) // File or directory does not exist. Invalid filename or path.
                {
                    logger.Error(e, string.Format("File [{0}] cannot be printed. No retry attempts allowed.", path));
                    return false;
                }
            }

            return false;
        }
    }
}
