/*
 * Runs the downloader executable once per call, passing it a long positional argument string built
 * from the email source settings and configuration, and waits for it to finish or time out. A
 * single Process handle is kept between calls. It is killed and released before each run, after
 * each wait and on Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Configuration;
using NLog;

namespace DownloadedEmailSource
{
	public class EmailDownloader : IDisposable
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private readonly EmailSourceSettings emailSettings;
		private readonly IConfiguration configuration;
		private readonly string mailFolderPath;
		private const string mpsDownloaderProcessName = "MpsDownloader.exe";
		private Process process;

		public EmailDownloader(EmailSourceSettings emailSettings, IConfiguration configuration, string mailFolderPath)
		{
			this.mailFolderPath = mailFolderPath;
			this.emailSettings = emailSettings;
			this.configuration = configuration;
		}

		/// <summary>
		/// The executable name is relative, so this check resolves it against the current working
		/// directory.
		/// </summary>
		public bool Initialize() => File.Exists(mpsDownloaderProcessName);

		public void RunProcess()
		{
			KillProcessIfNecessary();

			// The arguments carry no names, so they are told apart only by position; inserting one
			// shifts every later one.
			string parameters =
				$"{emailSettings.Type} {QuoteArgument(emailSettings.Host)} {emailSettings.Port} {emailSettings.Secure} {QuoteArgument(emailSettings.UserName)} {QuoteArgument(emailSettings.Password.Encrypt())}";

			parameters += $" {configuration.IgnoreMailBody} {emailSettings.IgnoreCertificateChainErrors} {emailSettings.ImplicitSecurityMode}"
				+ $" {QuoteArgument(mailFolderPath)}";

			parameters += $" {emailSettings.MaxEmailsPerBatch} {QuoteArgument(configuration.ConvertorLicensePassword.Encrypt())}"
				+ $" {QuoteArgument(configuration.IgnoredAttachments)} {QuoteArgument(emailSettings.Domain)}";

			parameters += $" {QuoteArgument(SecurityProtocolsHelper.Parse(configuration.SecurityProtocols))}";

			ProcessStartInfo info = new ProcessStartInfo(mpsDownloaderProcessName);
			info.WindowStyle = ProcessWindowStyle.Hidden;
			info.Arguments = parameters;

			logger.Trace($"Starting MailDownloader process [{info.FileName} {info.Arguments}].");

			process = Process.Start(info);
			if (process == null)
			{
				logger.Error("Failed to start process. Probably the same process is already running.");
				return;
			}
			// Blocks the caller for up to the network timeout; a child still running after that is
			// killed by the next line.
			process.WaitForExit((int) emailSettings.NetworkOperationTimeout.TotalMilliseconds);

			KillProcessIfNecessary();
		}

		/// <summary>
		/// Quotes a value for the Windows argument parser. Backslashes stay literal unless a quote
		/// follows them: then they are doubled and one more escapes the quote. Trailing backslashes
		/// are doubled because the closing quote follows. Example: a\"b becomes "a\\\"b" and
		/// C:\mail\ becomes "C:\mail\\". A null value becomes "".
		/// </summary>
		private static string QuoteArgument(object value)
		{
			string text = Convert.ToString(value) ?? string.Empty;
			var builder = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in text)
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}

				builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
				builder.Append(c);
				backslashes = 0;
			}

			builder.Append('\\', backslashes * 2);
			return builder.Append('"').ToString();
		}

		/// <summary>
		/// The Id is read before Dispose so the log can still name the process. The field is then
		/// nulled, so later calls do nothing. An exception is logged and leaves the field set, so
		/// the next call tries again.
		/// </summary>
		private void KillProcessIfNecessary()
		{
			try
			{
				if (process == null) return;
				int processId = process.Id;
				if (!process.HasExited)
				{
					logger.Debug($"Trying to terminate MailDownloader process [{processId}].");
					process.Kill();
				}

				logger.Trace($"MailDownloader process [{processId}] ended.");
				process.Dispose();
				process = null;
			}
			catch (Exception e)
			{
				logger.Error(e, "Error during MailDownloader process termination.");
			}
		}

		public void Dispose()
		{
			logger.Info("Terminating mail downloading due the service stop.");
			KillProcessIfNecessary();
		}
	}
}
