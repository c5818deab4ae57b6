/*
 * Runs the downloader from the command line. It parses options, loads the embedded Aspose license,
 * ensures the spool directory exists, then runs EmailProcessor.ProcessMessages to completion. The
 * exit code is 0 on success and 1 when any of these steps throws. Exceptions that escape elsewhere
 * are logged and also written to the Windows event log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Aspose.Email;
using Nito.AsyncEx;
using NLog;

namespace MpsDownloader
{
	internal class Program
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private const string asposeEmbeddedLicense = "MpsDownloader.Aspose.Total.Product.Family.lic";

		private static void Main(string[] args)
		{
			logger.Trace($"MpsDownloader [{GetAssemblyVersion()}] started with PID [{Process.GetCurrentProcess().Id}].");
			// Registered before parsing, so even an early failure outside the try below is still
			// recorded.
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			try
			{
				var options = new Options(args);
				Activate();
				CreateEmailSpoolDirectory(options);
				using (EmailProcessor processor = new EmailProcessor(options))
					AsyncContext.Run(() => processor.ProcessMessages());
			}
			catch (Exception ex)
			{
				logger.Error(ex, $"Failed to download messages.");
				// Exiting here keeps the success trace and exit code 0 below from running.
				Environment.Exit(1);
			}
			logger.Trace("MpsDownloader finished with exit code 0.");
			Environment.Exit(0);
		}

		private static string GetAssemblyVersion() => FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs eventArgs)
		{
			var ex = eventArgs.ExceptionObject as Exception;
			logger.Error(ex, "Unhandled exception encountered.");
			LogToEventLog("Unhandled exception", ex, EventLogEntryType.Error);
		}

		public static void LogToEventLog(string title, Exception exception, EventLogEntryType level)
		{
			var builder = new StringBuilder();
			builder.AppendLine(title);
			if (exception != null)
			{
				builder.Append($"Message: [{exception.Message}]").AppendLine();
				builder.Append($"Stack trace: [{exception.StackTrace}]").AppendLine();
			}
			else
			{
				builder.AppendLine("No more information available");
			}

			EventLog.WriteEntry(@"TorleTec Mock Spooler Controller.", builder.ToString(), level);
		}

		private static void Activate()
		{
			try
			{
				using (var stream = GetAsposeLicense())
				{
					var license = new License();
					license.SetLicense(stream);
				}
			}
			catch (Exception ex)
			{
				// Rethrowing makes Main exit with code 1 before any mail connection is attempted.
				logger.Error(ex, "Failed to activate Aspose license, stopping.");
				throw;
			}
		}

		private static Stream GetAsposeLicense()
		{
			// GetManifestResourceStream returns null when no embedded resource has this exact
			// name.
			Stream executingDir = Assembly.GetExecutingAssembly().GetManifestResourceStream(asposeEmbeddedLicense);
			return executingDir;
		}

		private static void CreateEmailSpoolDirectory(Options options)
		{
			try
			{
				string folder = options.DocumentPath;
				if (Directory.Exists(folder))
					return;
				Directory.CreateDirectory(folder);
				logger.Info($"Mail spool directory [{folder}] was created.");
			}
			catch (Exception ex)
			{
				// Failures are only logged, so the run goes on without the directory.
				logger.Error(ex, "Failed to create mail spool directory.");
			}
		}
	}
}
