/*
 * Watches a folder, either local or on a remote share, for document files that arrive with a
 * matching .ymm JSON metadata file, and publishes each one as a DocumentToPrint on the Documents
 * observable. Initialize resolves the folder, connecting to the share when a user name is set, and
 * makes sure a MutualExclusion subfolder exists. It then starts two one-shot timers, and each
 * re-arms itself after every tick, so ticks of the same timer never overlap. Start and Stop only
 * flip the running flag that both ticks check. A scan claims each ready file by moving it into the
 * MutualExclusion subfolder, then moves it to the spool folder and emits it, while the other timer
 * deletes hotfolder files older than an hour.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Contracts;
using Newtonsoft.Json;
using NLog;
using Configuration;
using System.Collections.Generic;

namespace HotfolderSource
{
    public class HotfolderSource : IDocumentSource, IDisposable
    {
        private readonly static Logger logger = LogManager.GetCurrentClassLogger();

        private DirectoryInfo hotfolder;
        private string hotfolderPath;
        private readonly FolderSourceSettings folderSettings;
        /// <summary>
        /// Set by GetMutualExclusionSubfolder and used as the target of the move that claims a file
        /// before it goes to the spool.
        /// </summary>
        private DirectoryInfo mutualExclusionSubfolder;
        private const string mutualExclusionDirectoryName = "MutualExclusion";
        private readonly string spoolPath;
        private readonly IRemoteFolderAuthenticator authenticator;
        private Timer oldFileDeletionTimer;
        private Timer folderScanTimer;
        /// <summary>
        /// Pause between the end of one scan and the start of the next, taken as milliseconds; for
        /// example, a DownloadInterval of 5000 gives 5 seconds.
        /// </summary>
        private readonly TimeSpan downloadInterval;
        private bool initialized;
        private readonly Subject<DocumentToPrint> documentQueue = new Subject<DocumentToPrint>();
        public IObservable<DocumentToPrint> Documents => documentQueue;
        /// <summary>
        /// Written by Start and Stop and read on the timer threads; the timers keep firing while
        /// this is false.
        /// </summary>
        private bool running;
        /// <summary>
        /// Serves both as the period of the deletion sweep and as the age beyond which a file is
        /// deleted.
        /// </summary>
        private readonly TimeSpan oldFileDeletionInterval = TimeSpan.FromMinutes(60);

        public HotfolderSource(FolderSourceSettings folderSettings, IConfiguration configuration, IRemoteFolderAuthenticator authenticator = null)
        {
            this.folderSettings = folderSettings;
            spoolPath = configuration.SpoolPath;
            this.authenticator = authenticator ?? new NativeFolderAuthenticator();
            downloadInterval = TimeSpan.FromMilliseconds(folderSettings.DownloadInterval);
        }

        public bool Initialize()
        {
            // After a success, later calls only return true; after a failure, each call tries
            // again to resolve the folder.
            if (!initialized)
            {
                initialized = InitializeHotFolder();
                if (initialized)
                {
                    logger.Info($"[{hotfolderPath}] hotfolder initialization successful.");
                    // A due time with an infinite period fires once, and each tick re-arms its
                    // timer in its finally block, so the next wait starts only after the work is
                    // done.
                    folderScanTimer = new Timer(OnFolderScanTimerTick, null, downloadInterval, Timeout.InfiniteTimeSpan);
                    oldFileDeletionTimer = new Timer(OnOldFileDeletionTimerTick, null, oldFileDeletionInterval, Timeout.InfiniteTimeSpan);
                }
                else
                    logger.Error($"[{hotfolderPath}] hotfolder initialization error - this source wont be used.");
            }

            return initialized;
        }

        private bool InitializeHotFolder()
        {
            try
            {
                // The local path is tried first and the share only as a fallback; the &&
                // short-circuit means the subfolder is set up only once a folder has been
                // resolved.
                return (InitializeAsLocalPath() || InitializeAsRemotePath())
                       && GetMutualExclusionSubfolder();
            }
            catch (ArgumentException ae)
            {
                logger.Error(ae, $"The path [{hotfolderPath}] to the hotfolder is invalid.");
                return false;
            }
            catch (NotSupportedException ne)
            {
                logger.Error(ne, $"The path [{hotfolderPath}] to the hotfolder is not supported, use share name instead.");
                return false;
            }
            catch (Exception e)
            {
                // When the failure came before any DirectoryInfo was created, hotfolder is still
                // null, so the path string is logged instead.
                logger.Error(e, $"Could not initialize hotfolder [{hotfolder?.FullName ?? hotfolderPath}].");
                return false;
            }
        }

        private bool InitializeAsLocalPath()
        {
            // Only a rooted path on localhost is tried locally; every other setting falls through
            // to the remote attempt.
            if (!folderSettings.IsLocalhost || !Path.IsPathRooted(folderSettings.Path))
                return false;

            logger.Debug($"Folder [{folderSettings.Path}] seems to be rooted and is on localhost, trying to initialize as local path.");

            // Resolves relative segments so that the logged path and the DirectoryInfo use the
            // absolute form.
            hotfolderPath = Path.GetFullPath(folderSettings.Path);
            hotfolder = new DirectoryInfo(hotfolderPath);
            if (hotfolder.Exists)
                return true;

            logger.Debug($"Unable to initalize hotfolder [{hotfolderPath}] as local path");
            return false;
        }

        private bool InitializeAsRemotePath()
        {
            // Overwrites any path left by the local attempt; for example, Host "srv" and Path
            // "scans\in\" give "\\srv\scans\in", because trailing backslashes are trimmed first.
            hotfolderPath = @"\\" + Path.Combine(folderSettings.Host, folderSettings.Path.TrimEnd('\\'));
            logger.Debug($"Trying to initialize hot folder [{hotfolderPath}] as remote path.");
            // A failed connection ends the remote attempt before the folder's existence is
            // checked.
            if (!Authenticate())
                return false;

            hotfolder = new DirectoryInfo(hotfolderPath);
            if (hotfolder.Exists)
                return true;

            logger.Debug($"Unable to initalize hotfolder [{hotfolderPath}] as remote path");
            return false;
        }

        private bool Authenticate()
        {
            try
            {
                // With no user name, no explicit connection is made and access relies on the
                // credentials the process already has.
                if (!string.IsNullOrEmpty(folderSettings.UserName))
                    authenticator.ConnectToRemote(hotfolderPath, folderSettings.UserName, folderSettings.Password);

                return true;
            }
            catch (Win32Exception winException)
            {
                // Only Win32Exception becomes false here; any other exception reaches the catch
                // blocks in InitializeHotFolder.
                logger.Error(winException, $"Could not authenticate or connect to [{hotfolderPath}].");
                return false;
            }
        }

        private bool GetMutualExclusionSubfolder()
        {
            var localMutualExclusion = Path.Combine(hotfolder.FullName, mutualExclusionDirectoryName);
            var localMutualExclusionDirectory = new DirectoryInfo(localMutualExclusion);
            if (!localMutualExclusionDirectory.Exists)
            {
                logger.Debug($"Trying to create mutex directory in [{Path.Combine(hotfolder.FullName, mutualExclusionDirectoryName)}].");
                // A failure to create the folder throws into the general catch of
                // InitializeHotFolder, which is why this method never returns false itself.
                hotfolder.CreateSubdirectory(mutualExclusionDirectoryName);
            }

            mutualExclusionSubfolder = localMutualExclusionDirectory;
            return true;
        }

        public void Start()
        {
            // Start has no effect until Initialize has succeeded.
            if (!initialized) return;

            running = true;
            logger.Info($"[{hotfolderPath}] Checking for new jobs with interval {downloadInterval.TotalSeconds} seconds.");
        }

        public void Stop()
        {
            // The timers keep ticking after Stop; each tick returns at once until Start sets the
            // flag again.
            running = false;
            logger.Info($"[{hotfolderPath}] Checking for new jobs stopped.");
        }

        private void OnFolderScanTimerTick(object o)
        {
            try
            {
                // Returning early still runs the finally block, so the timer stays armed while
                // stopped.
                if (!running) return;
                // SelectMany pulls the lazy iterator, so each file is claimed, moved and emitted
                // before the next one is read; an exception thrown by a subscriber ends this scan,
                // and the remaining files are picked up on the next tick.
                foreach (var document in HotFolderFiles().SelectMany(LoadMetadataAndMoveToSpool))
                    documentQueue.OnNext(document);
            }
            catch (Exception e)
            {
                logger.Error(e, "Could not process files in hotfolder.");
            }
            finally
            {
                // The null check and the catch allow for Dispose having cleared or disposed the
                // timer while a tick was running.
                try { folderScanTimer?.Change(downloadInterval, Timeout.InfiniteTimeSpan); } catch (ObjectDisposedException) { }
            }
        }

        private IEnumerable<FileInfo> HotFolderFiles()
        {
            // GetFiles lists only the top level, so files in the MutualExclusion subfolder are
            // never rescanned, and the .ymm metadata files are skipped because they are paired
            // with documents rather than being documents.
            var files = hotfolder.GetFiles().Where(file => file.Extension != ".ymm").ToArray();
            logger.Debug($"Scanned [{hotfolder.FullName}] for files, found [{files.Length}] of them.");
            return files;
        }

        private IEnumerable<DocumentToPrint> LoadMetadataAndMoveToSpool(FileInfo file)
        {
            logger.Debug($"Loading meta data for file [{file.FullName}].");
            // For example, "report.pdf" is paired with "report.ymm" in the same folder.
            var metadataFilePath = Path.ChangeExtension(file.FullName, ".ymm");
            if (!File.Exists(metadataFilePath))
            {
                logger.Debug($"No meta data file found yet for [{file.FullName}].");
                // Without metadata the file stays where it is and is checked again on the next
                // scan.
                yield break;
            }

            // Moving the file into the subfolder is the claim: if the file has already been moved
            // away, File.Move throws, the catch below skips it, and both files stay for a later
            // scan.
            var moveToMutualExclusion = Path.Combine(mutualExclusionSubfolder.FullName, Path.GetFileName(file.Name));
            Metadata metadata;
            try
            {
                var receivedMetadata = File.ReadAllText(metadataFilePath);
                // Malformed JSON also lands in the catch below, so the document is not claimed.
                metadata = (Metadata)JsonConvert.DeserializeObject(receivedMetadata, typeof(Metadata));
                logger.Debug($"Received meta data : [{receivedMetadata}].");
                // An empty metadata file is still being written: the file is retried on a later scan.
                if (metadata == null)
                    yield break;
                File.Move(file.FullName, moveToMutualExclusion);
            }
            catch (Exception e)
            {
                logger.Warn(e, "Could not load file or obtain mutual exclusion lock.");
                yield break;
            }

            try
            {
                // The metadata file is removed only after the claim succeeds; if removal fails,
                // the leftover .ymm file is later deleted by the old-file sweep.
                File.Delete(metadataFilePath);
            }
            catch (IOException e)
            {
                logger.Debug(e, "Could not delete meta data file.");
            }

            // The spool keeps the original file name, and File.Move throws when a file with that
            // name already exists there.
            var moveToSpool = Path.Combine(spoolPath, file.Name);
            try
            {
                File.Move(moveToMutualExclusion, moveToSpool);
            }
            catch (Exception e)
            {
                // On this path the document remains in the MutualExclusion subfolder, which
                // neither timer reads.
                logger.Error(e, $"Could not move/download file to Spool folder [{moveToSpool}] for conversion.");
                yield break;
            }

            logger.Info($"Successfully read meta data [{metadata}] for file [{file.FullName}].");
            // The user comes from the metadata, and the conversion result starts as Unknown.
            yield return new DocumentToPrint(metadata.User, moveToSpool, metadata, ConversionResult.Unknown);
        }

        private void OnOldFileDeletionTimerTick(object o)
        {
            try
            {
                if (!running) return;
                var files = hotfolder.GetFiles();
                // Age is judged by creation time, and .ymm files and unpaired documents are
                // included; for example, a file created 61 minutes before the tick is deleted,
                // while one created 59 minutes before waits for the next sweep an hour later.
                var oldFiles = files.Where(file => file.CreationTimeUtc < DateTime.UtcNow - oldFileDeletionInterval);
                foreach (var file in oldFiles)
                    TryDeleteFile(file);
            }
            catch (Exception e)
            {
                logger.Error(e, "Could not delete old files.");
            }
            finally
            {
                try { oldFileDeletionTimer?.Change(oldFileDeletionInterval, Timeout.InfiniteTimeSpan); } catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Each failure is logged on its own, so one locked file does not stop the rest of the
        /// sweep.
        /// </summary>
        private static void TryDeleteFile(FileSystemInfo file)
        {
            try
            {
                file.Delete();
            }
            catch (Exception e)
            {
                logger.Warn(e, $"Could not delete old file [{file.Name}].");
            }
        }

        public override string ToString()
        {
            return $"Hotfolder document source over : [{hotfolderPath}], old files deleted every [{oldFileDeletionInterval.TotalMinutes}] minutes.";
        }

        public void Dispose()
        {
            // Nulling the timer makes the null-conditional call in the tick's finally block skip
            // re-arming; a tick that already passed that check gets ObjectDisposedException, which
            // is swallowed there.
            if (folderScanTimer != null)
            {
                folderScanTimer.Dispose();
                folderScanTimer = null;
            }

            if (oldFileDeletionTimer != null)
            {
                oldFileDeletionTimer.Dispose();
                oldFileDeletionTimer = null;
            }
            // A scan still running after this point makes OnNext throw ObjectDisposedException,
            // which the tick's general catch logs.
            documentQueue.Dispose();
        }

    }
}
