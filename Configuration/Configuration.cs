/*
 * Presents one settings view that merges two sources: mpsConfiguration, which is local, and
 * sqConfiguration. For settings both sources can supply, a non-null mps value wins and the sq
 * value is the fallback. Other settings come from one source only. Initialize passes two mps
 * values into sqConfiguration's own initialization.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text;
using System.Threading.Tasks;
using Ymq;

namespace Configuration
{
    public class Configuration : IConfiguration
    {
        private readonly MpsConfiguration mpsConfiguration;
        private readonly SafeQConfiguration sqConfiguration;

        /// <summary>
        /// Falls back to sqConfiguration when the mps value is null. The result is then raised to
        /// at least minimalSourceCheckInterval, so 200 gives 1000 and 5000 stays 5000.
        /// </summary>
        public int SourceCheckInterval
        {
            get
            {
                var interval = mpsConfiguration.SourceCheckInterval ?? sqConfiguration.SourceCheckInterval;

                return interval < minimalSourceCheckInterval ? minimalSourceCheckInterval : interval;
            }
        }
        public int Version => mpsConfiguration.Version;
        /// <summary>
        /// An empty mps string counts as unset, just like null.
        /// </summary>
        public string SecurityProtocols => string.IsNullOrEmpty(mpsConfiguration.SecurityProtocols) ? sqConfiguration.SecurityProtocols : mpsConfiguration.SecurityProtocols;

        public IEnumerable<EmailSourceSettings> EmailSources => mpsConfiguration.EmailSources;
        public FailedFilesSettings FailedFiles => mpsConfiguration.FailedFiles;
        public IEnumerable<FolderSourceSettings> FolderSources => mpsConfiguration.FolderSources;
        public LocalizationSettings Localization => mpsConfiguration.Localization;
        public CommunicatorConfiguration Communicator => mpsConfiguration.Communicator;
        public IEnumerable<PrintServerSettings> PrintServers => mpsConfiguration.PrintServers;

        /// <summary>
        /// This property and the four that follow use the same rule: a null mps value falls through
        /// to the sq value.
        /// </summary>
        public bool IgnoreMailBody => mpsConfiguration.IgnoreMailBody ?? sqConfiguration.IgnoreMailBody;
        public bool MailUserSuccess => mpsConfiguration.MailUserSuccess ?? sqConfiguration.MailUserSuccess;
        public bool MailUserFailure => mpsConfiguration.MailUserFailure ?? sqConfiguration.MailUserFailure;
        public PaperSize DefaultPaperSize => mpsConfiguration.DefaultPaperSize ?? sqConfiguration.DefaultPaperSize;
        public bool CorrectSlideSize => mpsConfiguration.CorrectSlideSize ?? sqConfiguration.CorrectSlideSize;
        public TimeSpan ConnectionRecoveryInterval => mpsConfiguration.ConnectionRecoveryInterval;
        public string SpoolPath => mpsConfiguration.SpoolPath;
        public string ConvertorLicensePassword => sqConfiguration.ConvertorLicensePassword;
        public EmailMessageSettings EmailMessage => sqConfiguration.EmailMessage;
        public bool IsEnabled => sqConfiguration.IsEnabled;
        public FinishingSettings Finishing => sqConfiguration.Finishing;
        public JobSettings Job => sqConfiguration.Job;
        public NotificationSettings Notification => sqConfiguration.Notification;
        public SmtpClientSettings Smtp => sqConfiguration.Smtp;
        public bool CanSendMail => sqConfiguration.CanSendMail;
        public string IgnoredAttachments => sqConfiguration.IgnoredAttachments;
        public Encoding DefaultEncoding => sqConfiguration.DefaultEncoding;
        public int WebServerPort => sqConfiguration.WebServerPort;
        public string WebServerProtocol => sqConfiguration.WebServerProtocol;
        public ErrorRecoverySettings ErrorRecovery => mpsConfiguration.ErrorRecoverySettings;

        /// <summary>
        /// Fills in a missing port or secure flag from sqConfiguration on first need. This changes
        /// the shared mpsConfiguration.Http object in place, so later reads return the merged
        /// values.
        /// </summary>
        public HttpConfiguration Http
        {
            get
            {
                if (mpsConfiguration.Http.NeedToApplyRemote())
                    mpsConfiguration.Http.ApplyRemote(sqConfiguration);
                return mpsConfiguration.Http;
            }
        }

        public Configuration(MpsConfiguration mpsConfiguration, SafeQConfiguration sqConfiguration)
        {
            this.mpsConfiguration = mpsConfiguration;
            this.sqConfiguration = sqConfiguration;
        }

        /// <summary>
        /// Hands the connection recovery interval and the STARTTLS handling flag from
        /// mpsConfiguration to sqConfiguration.Initialize, and returns that task.
        /// </summary>
        public Task Initialize()
        {
            return sqConfiguration.Initialize(mpsConfiguration.ConnectionRecoveryInterval, mpsConfiguration.HandleSslTlsMailSmtpEncryptionOptionAsStartTls);
        }

        /// <summary>
        /// Lower bound applied by SourceCheckInterval.
        /// </summary>
        private const int minimalSourceCheckInterval = 1000;
    }
}
