/*
 * Turns files that the external downloader drops into a per-source mail folder into
 * DocumentToPrint items published on an observable. Initialize creates the folders and arms three
 * one-shot timers. Each timer re-arms itself in finally, so a tick never overlaps the previous
 * one. Ticks do nothing until Start sets running. A download tick runs the downloader, a scan tick
 * claims every file that has a .ymm metadata sidecar and moves it into the spool folder, and a
 * daily tick deletes stale files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Configuration;
using Contracts;
using Newtonsoft.Json;
using NLog;

namespace DownloadedEmailSource
{
	public class EmailSource : IDocumentSource, IDisposable
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private DirectoryInfo mailFolder;
		private readonly string mailFolderPath;
		private DirectoryInfo mutualExclusionSubfolder;
		private const string mutualExclusionDirectoryName = "MutualExclusion";
		private readonly string spoolerFolderPath;
		private DirectoryInfo spoolerFolder;
		private readonly EmailSourceSettings emailSettings;
		private Timer oldFileDeletionTimer;
		private Timer folderScanTimer;
		private readonly TimeSpan oldFileDeletionInterval = TimeSpan.FromDays(1);
		private readonly TimeSpan downloadedEmailCheckInterval;
		private Timer emailDownloadTimer;
		private readonly TimeSpan emailcheckInterval;
		private bool initialized;
		private bool running;
		public IObservable<DocumentToPrint> Documents => documentQueue;
		private readonly Subject<DocumentToPrint> documentQueue = new Subject<DocumentToPrint>();
		private readonly EmailDownloader mailDownloadRunner;

		public EmailSource(string sourceId, IConfiguration configuration)
		{
			// First throws if no email source has this id. The mail folder is the spool path
			// joined with the source id.
			emailSettings = configuration.EmailSources.First(s => s.SourceId == sourceId);
			spoolerFolderPath = configuration.SpoolPath;
			mailFolderPath = Path.Combine(spoolerFolderPath, emailSettings.SourceId);
			emailcheckInterval = TimeSpan.FromMilliseconds(configuration.SourceCheckInterval);
			downloadedEmailCheckInterval = TimeSpan.FromSeconds(1);
			mailDownloadRunner = new EmailDownloader(emailSettings, configuration, mailFolderPath);
		}

		public bool Initialize()
		{
			if (!initialized)
			{
				// The && order matters: GetMutualExclusionSubfolder reads mailFolder, which
				// GetMailFolder sets, and a failure skips the later steps. Only success is cached,
				// so a failed Initialize can be called again.
				initialized = GetMailFolder() && GetMutualExclusionSubfolder() && mailDownloadRunner.Initialize();

				if (initialized)
				{
					logger.Info($"[{mailFolderPath}] mail download initialization successful.");
					// The timers start ticking now, but each tick returns early until Start is
					// called.
					emailDownloadTimer = new Timer(OnEmailDownloadTimerTick, null, emailcheckInterval, Timeout.InfiniteTimeSpan);
					folderScanTimer = new Timer(OnFolderScanTimerTick, null, downloadedEmailCheckInterval, Timeout.InfiniteTimeSpan);
					oldFileDeletionTimer =
						new Timer(OnOldFileDeletionTimerTick, null, oldFileDeletionInterval, Timeout.InfiniteTimeSpan);
				}
				else
				{
					logger.Error($"[{mailFolderPath}] mail download initialization error - this source wont be used.");
				}
			}

			return initialized;
		}

		private bool GetMailFolder()
		{
			try
			{
				spoolerFolder = new DirectoryInfo(spoolerFolderPath);
				mailFolder = new DirectoryInfo(mailFolderPath);
				if (!mailFolder.Exists)
				{
					logger.Debug($"Trying to create directory in the path [{mailFolder.FullName}].");
					spoolerFolder.CreateSubdirectory(emailSettings.SourceId);
				}
			}
			catch (Exception e)
			{
				logger.Error(e, $"Error when checking folder for downloaded mails [{mailFolderPath}].");
				return false;
			}

			return true;
		}

		private bool GetMutualExclusionSubfolder()
		{
			string mutualExclusionSubfolderPath = Path.Combine(mailFolder.FullName, mutualExclusionDirectoryName);
			try
			{
				DirectoryInfo subfolder = new DirectoryInfo(mutualExclusionSubfolderPath);
				if (!subfolder.Exists)
				{
					logger.Debug($"Trying to create directory in the path [{mutualExclusionSubfolderPath}].");
					mailFolder.CreateSubdirectory(mutualExclusionDirectoryName);
				}
				
				// Kept even when the folder has just been created, because only its FullName is
				// read later.
				mutualExclusionSubfolder = subfolder;
			}
			catch (Exception e)
			{
				logger.Error(e, $"Error while checking mutual exlusion folder [{mutualExclusionSubfolderPath}].");
				return false;
			}

			return true;
		}

		public void Start()
		{
			if (!initialized) return;

			running = true;
			logger.Info($"[{emailSettings.SourceId}] Checking for new jobs with interval [{emailcheckInterval.TotalSeconds}] seconds.");
		}

		/// <summary>
		/// Running ticks finish, and a downloader already started is not aborted; Start resumes
		/// work on the next ticks.
		/// </summary>
		public void Stop()
		{
			running = false;
			logger.Info($"[{mailFolderPath}] Checking for new jobs stopped.");
		}

		private void OnEmailDownloadTimerTick(object o)
		{
			try
			{
				if (!running) return;
				mailDownloadRunner.RunProcess();
			}
			catch (Exception e)
			{
				logger.Error(e, "Error occurred during downloading mails to folder.");
			}
			finally
			{
				// Re-armed after the work, so runs start the run time plus the interval apart: a
				// 20-second download with a 60-second interval starts every 80 seconds. The null
				// check covers Dispose having cleared the field.
				emailDownloadTimer?.Change(emailcheckInterval, Timeout.InfiniteTimeSpan);
			}
		}

		private void OnFolderScanTimerTick(object o)
		{
			try
			{
				if (!running) return;
				// SelectMany is lazy, so each file is claimed and moved only as the loop reaches
				// it, and subscribers run on this timer thread before the next file.
				IEnumerable<DocumentToPrint> newDocuments = MailFolderFiles().SelectMany(LoadMetadataAndMoveToSpool);
				foreach (DocumentToPrint document in newDocuments)
				{
					documentQueue.OnNext(document);
				}
			}
			catch (Exception e)
			{
				logger.Error(e, "Error occurred during processing files in mail folder.");
			}
			finally
			{
				folderScanTimer?.Change(downloadedEmailCheckInterval, Timeout.InfiniteTimeSpan);
			}
		}

		private IEnumerable<FileInfo> MailFolderFiles()
		{
			// The metadata sidecars and .mdpm files are excluded. GetFiles has already listed the
			// folder, so Count and the caller see the same files.
			var files = mailFolder.GetFiles().Where(file => file.Extension != ".ymm" && file.Extension != ".mdpm");
			var fileCount = files.Count();
			if (fileCount > 0)
			{
				logger.Debug($"Scanned [{mailFolder.FullName}] for files, found [{fileCount}] of them.");
			}

			return files;
		}

		private IEnumerable<DocumentToPrint> LoadMetadataAndMoveToSpool(FileSystemInfo file)
		{
			logger.Debug($"Loading meta data for file [{file.FullName}].");

			// The sidecar shares the base name: mail.pdf pairs with mail.ymm. Without it the file
			// is left for a later scan.
			var metadataFile = Path.ChangeExtension(file.FullName, ".ymm");
			if (!File.Exists(metadataFile))
			{
				logger.Debug($"No meta data file found yet for [{file.FullName}]");
				yield break;
			}

			// Moving the file into the MutualExclusion subfolder claims it. A failed read, bad
			// JSON or failed move leaves both files in place, so later scans retry them until the
			// daily cleanup removes them.
			var exclusiveFilePath = Path.Combine(mutualExclusionSubfolder.FullName, Path.GetFileName(file.Name));
			Metadata metadata;
			try
			{
				var metadataJson = File.ReadAllText(metadataFile);
				metadata = (Metadata)JsonConvert.DeserializeObject(metadataJson, typeof(Metadata));
				logger.Debug($"Received meta data : [{metadataJson}].");
				File.Move(file.FullName, exclusiveFilePath);
			}
			catch (Exception e)
			{
				logger.Warn(e, "Could not load File or obtain mutual exclusion lock.");
				yield break;
			}

			try
			{
				// A sidecar that cannot be deleted is ignored by the scan filter and later removed
				// by the daily cleanup.
				File.Delete(metadataFile);
			}
			catch (IOException e)
			{
				logger.Debug(e, "Could not Delete meta data File.");
			}

			var spoolerDocumentFilePath = Path.Combine(spoolerFolderPath, file.Name);
			try
			{
				// This throws if the spool folder already has a file of that name, and the file
				// then stays in the MutualExclusion subfolder.
				File.Move(exclusiveFilePath, spoolerDocumentFilePath);
			}
			catch (Exception e)
			{
				logger.Error(e, $"Could not move/download file to Spool Folder [{spoolerDocumentFilePath}] for conversion.");
				yield break;
			}

			logger.Info($"Successfully read meta data [{metadata}] for file [{file.FullName}].");

			yield return new DocumentToPrint(
				metadata.User,
				spoolerDocumentFilePath,
				metadata,
				ConversionResult.Unknown,
				"",
				null,
				DocumentSourceType.Email);
		}

		private void OnOldFileDeletionTimerTick(object o)
		{
			try
			{
				if (!running) return;
				// Only top-level files are checked, sidecars included, and those older than a day
				// by creation time are deleted. The first pass runs one day after Initialize.
				var oldFiles = mailFolder.GetFiles().Where(file => file.CreationTimeUtc < DateTime.UtcNow - oldFileDeletionInterval);

				foreach (var file in oldFiles)
				{
					TryDeleteFile(file);
				}
			}
			catch (Exception e)
			{
				logger.Error(e, "Error occured during delete of old files.");
			}
			finally
			{
				oldFileDeletionTimer?.Change(oldFileDeletionInterval, Timeout.InfiniteTimeSpan);
			}
		}

		private static void TryDeleteFile(FileSystemInfo file)
		{
			try
			{
				file.Delete();
			}
			catch (Exception e)
			{
				logger.Warn(e, "Could not Delete old File.");
			}
		}

		public override string ToString() => 
			$"Mail document source over: [{mailFolderPath}], old files deleted every [{oldFileDeletionInterval.TotalMinutes}] minutes.";

		/// <summary>
		/// The timers are disposed first, so no new ticks are scheduled. Then the subject is
		/// disposed, and the downloader is disposed, which kills any running child process.
		/// </summary>
		public void Dispose()
		{
			if (emailDownloadTimer != null)
			{
				emailDownloadTimer.Dispose();
				emailDownloadTimer = null;
			}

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

			documentQueue.Dispose();
			mailDownloadRunner.Dispose();
		}
	}
}
