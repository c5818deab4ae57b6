/*
 * Declares the read-only settings a consumer needs: mail and folder sources, print servers, spool
 * path, polling and recovery intervals, conversion defaults, notification and SMTP settings, web
 * server and HTTP options, and an asynchronous Initialize. Every member is either a getter or
 * Initialize, so nothing can be changed through this contract.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Configuration
{
    public interface IConfiguration
    {
        int Version { get; }

        string SecurityProtocols { get; }

        IEnumerable<EmailSourceSettings> EmailSources { get; }

        FailedFilesSettings FailedFiles { get; }

        IEnumerable<FolderSourceSettings> FolderSources { get; }

        LocalizationSettings Localization { get; }

        CommunicatorConfiguration Communicator { get; }

        IEnumerable<PrintServerSettings> PrintServers { get; }

        string SpoolPath { get; }

        int SourceCheckInterval { get; }

        Task Initialize();

        bool IgnoreMailBody { get; }

        bool MailUserSuccess { get; }

        bool MailUserFailure { get; }

        PaperSize DefaultPaperSize { get; }

        bool CorrectSlideSize { get; }

        /// <summary>
        /// A TimeSpan, unlike SourceCheckInterval, which is a bare int that carries no unit in its
        /// type.
        /// </summary>
        TimeSpan ConnectionRecoveryInterval { get; }

        bool IsEnabled { get; }

        string ConvertorLicensePassword { get; }

        EmailMessageSettings EmailMessage { get; }

        FinishingSettings Finishing { get; }

        JobSettings Job { get; }

        NotificationSettings Notification { get; }

        SmtpClientSettings Smtp { get; }

        bool CanSendMail { get; }
        
        string IgnoredAttachments { get; }

        System.Text.Encoding DefaultEncoding { get; }

        int WebServerPort { get; }

        string WebServerProtocol { get; }
        
        HttpConfiguration Http { get; }

        ErrorRecoverySettings ErrorRecovery { get; }
    }
}
