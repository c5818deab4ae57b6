/*
 * Moves leftover spool files into the failed folder at startup. After each document, it either
 * moves a failed document and its chain of originals into that folder, or retries moves that
 * failed before. It then deletes the document's spool files, purges failed files past the
 * configured age, and retries deletions that failed earlier. Two sets carry retries between calls:
 * paths whose move threw IOException and paths whose deletion threw IOException. Initialize must
 * run before Finish, because it creates the failed folder that moves and the age purge rely on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Configuration;
using Contracts;
using NLog;

namespace MobilePrint
{
    public class Cleaner : IDocumentFinisher
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly DirectoryInfo spoolFolder;
        private readonly DirectoryInfo failedFolder;
        /// <summary>
        /// Each Finish deletes a failed-folder file whose last write is at least this old.
        /// </summary>
        private readonly TimeSpan failedFilesMaxAge;

        /// <summary>
        /// Paths whose move to the failed folder threw IOException. They are retried after the next
        /// successfully processed document, and name-based deletion skips them so they can still be
        /// moved.
        /// </summary>
        private readonly HashSet<string> previouslyFailedFiles = new HashSet<string>();
        /// <summary>
        /// Paths whose deletion threw IOException. They are retried at the end of every Finish and
        /// dropped once Delete runs without an IOException.
        /// </summary>
        private readonly HashSet<string> notDeletedFiles = new HashSet<string>();

        /// <summary>
        /// Only builds the DirectoryInfo objects and touches no disk, so either folder may not
        /// exist until Initialize runs.
        /// </summary>
        public Cleaner(IConfiguration configuration)
        {
            spoolFolder = new DirectoryInfo(configuration.SpoolPath);
            failedFolder = new DirectoryInfo(configuration.FailedFiles.Path);
            failedFilesMaxAge = configuration.FailedFiles.MaxAge;
        }

        public void Initialize()
        {
            if (!failedFolder.Exists)
            {
                failedFolder.Create();
                logger.Debug("Error directory [{0}] created", failedFolder);
            }

            logger.Debug("Finisher for cleaning files has been initialized: {0}", ToString());

            // Any file still in the spool when Initialize runs is treated as failed and kept in
            // the failed folder rather than deleted.
            foreach (FileInfo fileInfo in spoolFolder.EnumerateFiles())
            {
                MoveToFailedDirectory(fileInfo.FullName);
            }
        }

        public void Finish(DocumentToPrint document)
        {
            // A null document is ignored, so no cleanup or retry happens for that call.
            if (document == null)
            {
                return;
            }

            if (document.Status != JobStatus.Processed)
            {
                MoveDocumentToFailedFolder(document);
            }
            else
            {
                // A success is the point where moves that threw earlier are retried.
                MovePreviouslyFailedFiles();
            }

            // Runs after the move, so a failed document is already gone from the spool; the
            // pattern match then removes its related files.
            DeleteAllDocumentRelatedFiles(document.FullFileName);
            DeleteOldFailedFiles();

            if (notDeletedFiles.Any())
            {
                // Iterates over a copy because Delete removes entries from notDeletedFiles while
                // the loop runs.
                Array.ForEach(notDeletedFiles.ToArray(), Delete);
            }
        }

        private void MovePreviouslyFailedFiles()
        {
            // Iterates over a copy because MoveToFailedDirectory removes entries from the set.
            foreach (string fullFileName in previouslyFailedFiles.ToArray())
            {
                MoveToFailedDirectory(fullFileName);
            }
        }

        private void DeleteAllDocumentRelatedFiles(string documentFileName)
        {
            // The name is stripped of two extensions, so "job.pdf.tmp" gives the pattern "job",
            // and every spool file whose name contains it is deleted.
            string documentFileNamePattern = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(documentFileName));

            // Except keeps files whose move is still pending, so a later retry can still move
            // them.
            IEnumerable<string> filesToDelete = spoolFolder.GetFiles()
                                                           .Where(f => f.Name.Contains(documentFileNamePattern))
                                                           .Select(f => f.FullName)
                                                           .Except(previouslyFailedFiles);

            foreach (string fileName in filesToDelete)
            {
                Delete(fileName);
            }
        }

        /// <summary>
        /// A file that is already gone counts as deleted and clears any retry entry. Only
        /// IOException is caught; any other exception reaches the caller.
        /// </summary>
        private void Delete(string fullFileName)
        {
            logger.Debug("Trying to delete file [{0}] ...", Path.GetFileName(fullFileName));

            try
            {
                if (File.Exists(fullFileName))
                {
                    File.Delete(fullFileName);
                    logger.Info("File [{0}] deleted.", fullFileName);
                }
                else
                {
                    logger.Debug("Tried to delete file [{0}], but the file did not exist.", fullFileName);
                }

                if (notDeletedFiles.Contains(fullFileName))
                {
                    notDeletedFiles.Remove(fullFileName);
                }
            }
            catch (IOException e)
            {
                logger.Debug($"An error occured during deleting the file [{fullFileName}] : {e.Message}");

                if (!notDeletedFiles.Contains(fullFileName))
                {
                    notDeletedFiles.Add(fullFileName);
                }
            }
        }

        /// <summary>
        /// Recurses along OriginalDocument until it is null, so every earlier form linked to the
        /// document is moved as well.
        /// </summary>
        private void MoveDocumentToFailedFolder(DocumentToPrint document)
        {
            logger.Warn("Moving problematic file [{0}] to [{1}] directory...", Path.GetFileName(document.FullFileName), failedFolder);

            MoveToFailedDirectory(document.FullFileName);

            if (document.OriginalDocument != null)
            {
                MoveDocumentToFailedFolder(document.OriginalDocument);
            }
        }

        private void MoveToFailedDirectory(string fullFileName)
        {
            try
            {
                if (File.Exists(fullFileName))
                {
                    // The target keeps the file name inside the failed folder. If a file of that
                    // name is already there, File.Move throws IOException and the path is queued
                    // for retry.
                    File.Move(fullFileName, Path.Combine(failedFolder.FullName, Path.GetFileName(fullFileName)));
                    logger.Info("File [{0}] moved to  [{1}] directory.", fullFileName, failedFolder.FullName);
                }
                else
                {
                    logger.Debug("Tried to move file [{0}] to [{1}], but the file did not exist.", fullFileName, failedFolder.FullName);
                }

                // A file that was moved, or that no longer exists, no longer needs a retry.
                if (previouslyFailedFiles.Contains(fullFileName))
                {
                    previouslyFailedFiles.Remove(fullFileName);
                }
            }
            catch (IOException e)
            {
                logger.Debug($"Tried to move file [{fullFileName}] to [{failedFolder.FullName}], but an error occured : {e.Message}");
                // HashSet.Add ignores a path that is already queued.
                previouslyFailedFiles.Add(fullFileName);
            }
        }

        private void DeleteOldFailedFiles()
        {
            foreach (var fileName in FindOldFiles())
            {
                Delete(fileName);
            }
        }

        private IEnumerable<string> FindOldFiles()
        {
            try
            {
                // Compares local time with the local LastWriteTime. With a max age of 7 days, a
                // file written 8 days ago gives 8 ≥ 7 and is returned.
                DateTime now = DateTime.Now;

                return failedFolder.EnumerateFiles()
                                   .Where(x => (now - x.LastWriteTime) >= failedFilesMaxAge)
                                   .Select(x => x.FullName);
            }
            catch (Exception e)
            {
                // Any failure is logged and treated as having no old files, so Finish goes on.
                logger.Debug(e, "Failed to access folder [{0}].", failedFolder);

                return Enumerable.Empty<string>();
            }
        }
    }
}
