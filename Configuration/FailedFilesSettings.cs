/*
 * Works out where failed files are kept and how long they are kept. The folder defaults to Failed
 * under the working path. MaxAge is given in seconds and defaults to 604800, which is seven days.
 */
using System;
using System.Configuration;
using System.IO;
using Newtonsoft.Json;

namespace Configuration
{
    public class FailedFilesSettings
    {
        private readonly string workingPath;
        private readonly string folder;

        public TimeSpan MaxAge { get; private set; }
        public string Path => System.IO.Path.Combine(workingPath, folder);

        public FailedFilesSettings(string workingPath, string folder, int? maxAge)
        {
            // A null working path becomes empty, so Path resolves to a relative folder such as
            // Failed.
            this.workingPath = string.IsNullOrEmpty(workingPath) ? "" : workingPath;
            this.folder = string.IsNullOrEmpty(folder) ? "Failed" : folder;
            MaxAge = TimeSpan.FromSeconds(maxAge ?? defaultMaxAge);
        }

        private const int defaultMaxAge = 604800;
    }
}
