/*
 * Caches settings fetched as string pairs from an IConfigurationProvider and exposes them as typed
 * properties. Every getter except CanSendMail first calls Load, which refetches only when more
 * than fifteen minutes have passed since the last successful load, so readers see values at most
 * that old. A successful load parses the required keys, builds the nested settings objects, fills
 * optional values with defaults, logs the map once per process and stamps lastUpdate. Initialize
 * waits asynchronously, retrying at the given interval, until a load succeeds, so it should run
 * before the getters are relied on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Contracts;
using NLog;

namespace Configuration
{
    public class SafeQConfiguration
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so the configuration dump in Log is written once per process, even when there
        /// are several instances or the values later change.
        /// </summary>
        private static bool wasConfigurationLogged;
        private readonly IConfigurationProvider configurationProvider;
        /// <summary>
        /// Time of the last successful load; MinValue makes the first Load fetch. A failed load
        /// leaves it untouched, so the next getter tries again.
        /// </summary>
        private DateTime lastUpdate = DateTime.MinValue;
        private bool ignoreMailBody;
        private int sourceCheckInterval;
        /// <summary>
        /// Minimum age of the cache before values are fetched from the provider again.
        /// </summary>
        private readonly TimeSpan configCheckInterval = TimeSpan.FromMinutes(15);
        private bool isEnabled;
        private EmailMessageSettings emailMessage;
        private JobSettings job;
        private FinishingSettings finishing;
        private SmtpClientSettings smtp;
        private NotificationSettings notification;
        private string convertorLicensePassword;
        private string ignoredAttachments;
        private Encoding defaultEncoding;
        private int webServerPort;
        private string webServerProtocol;
        private PaperSize defaultPaperSize;
        private bool correctSlideSize;
        private int spoolerHttpPort;
        private bool secureHttp;
        private string securityProtocols;
        private bool mailUserSuccess;
        private bool mailUserFailure;
        /// <summary>
        /// Set by Initialize and passed to SmtpClientSettings on every reload, so it needs to be
        /// set before the first successful load.
        /// </summary>
        private bool handleSslTlsOptionAsStartTls;

        private const string keyIsEnabled = "enableMobilePrintServer";
        private const string keyConvertorLicensePassword = "mpsConvertorPass";
        private const string keyIgnoreMailBody = "mpsIgnoreBody";
        private const string keyCheckTimeout = "mpsCheckTimeout";
        private const string keyIgnoredAttachments = "ignoredAttachments";
        private const string keyDefaultEncoding = "mpsDefaultEncoding";
        private const string keyWebServerPort = "webServerPort";
        private const string keyWebServerProtocol = "webServerProtocol";
        private const string keyDefaultPaperSize = "defaultPaperSize";
        private const string keyCorrectSlideSize = "correctSlideSize";
        private const string keySpoolerHttpPort = "spoolerHttpPort";
        private const string keySecureHttp = "secureHttp";
        private const string keySecurityProtocols = "mpsHttpsSecurityProtocols";
        private const string keyMailUserSuccess = "mpsMailUserSuccess";
        private const string keyMailUserFailure = "mpsMailUserFailure";

        public SafeQConfiguration(IConfigurationProvider configurationProvider)
        {
            this.configurationProvider = configurationProvider;
        }

        /// <summary>
        /// Retries until Load succeeds; a null provider result and a disabled flag both count as
        /// failure. Exceptions from parsing required keys are not caught and end the loop.
        /// </summary>
        public async Task Initialize(TimeSpan connectionRecoveryInterval, bool handleSslTlsOptionAsStartTls)
        {
            this.handleSslTlsOptionAsStartTls = handleSslTlsOptionAsStartTls;
            logger.Info("Loading SafeQ configuration.");
            while (!Load())
            {
                logger.Trace(string.Format("Could not load SafeQ configuration or MPS is not licensed, retrying in [{0}] seconds.", (int)connectionRecoveryInterval.TotalSeconds));
                await Task.Delay(connectionRecoveryInterval).ConfigureAwait(false);
            }

            logger.Info("SafeQ configuration loaded sucessfully.");
        }

        public bool IgnoreMailBody
        {
            get
            {
                // The result is ignored: if the reload fails, the previous or default field values
                // are returned. Every getter below follows the same pattern.
                Load();
                return ignoreMailBody;
            }
        }

        public bool IsEnabled
        {
            get
            {
                Load();
                return isEnabled;
            }
        }

        public int SourceCheckInterval
        {
            get
            {
                Load();
                return sourceCheckInterval;
            }
        }

        public string IgnoredAttachments
        {
            get
            {
                Load();
                return ignoredAttachments;
            }
        }

        public EmailMessageSettings EmailMessage
        {
            get
            {
                Load();
                return emailMessage;
            }
        }

        public JobSettings Job
        {
            get
            {
                Load();
                return job;
            }
        }

        public FinishingSettings Finishing
        {
            get
            {
                Load();
                return finishing;
            }
        }

        public SmtpClientSettings Smtp
        {
            get
            {
                Load();
                return smtp;
            }
        }

        public NotificationSettings Notification
        {
            get
            {
                Load();
                return notification;
            }
        }

        /// <summary>
        /// Reads the cached settings without calling Load, so it reflects only the last successful
        /// load.
        /// </summary>
        public bool CanSendMail => notification.From.IsValidEmailAddress() && !string.IsNullOrEmpty(smtp.Host);

        public string ConvertorLicensePassword
        {
            get
            {
                Load();
                return convertorLicensePassword;
            }
        }

        public Encoding DefaultEncoding
        {
            get
            {
                Load();
                return defaultEncoding;
            }
        }

        public int WebServerPort
        {
            get
            {
                Load();
                return webServerPort;
            }
        }

        public string WebServerProtocol
        {
            get
            {
                Load();
                return webServerProtocol;
            }
        }

        public PaperSize DefaultPaperSize
        {
            get
            {
                Load();
                return defaultPaperSize;
            }
        }

        public bool CorrectSlideSize
        {
            get
            {
                Load();
                return correctSlideSize;
            }
        }

        public int SpoolerHttpPort
        {
            get
            {
                Load();
                return spoolerHttpPort;
            }
        }

        public bool SecureHttp
        {
            get
            {
                Load();
                return secureHttp;
            }
        }

        public string SecurityProtocols
        {
            get
            {
                Load();
                return securityProtocols;
            }
        }

        public bool MailUserSuccess
        {
            get
            {
                Load();
                return mailUserSuccess;
            }
        }

        public bool MailUserFailure
        {
            get
            {
                Load();
                return mailUserFailure;
            }
        }

        private bool Load()
        {
            // True when the cache is older than fifteen minutes; for example, lastUpdate at 10:00
            // and now at 10:16 gives 16 minutes, so a fetch follows.
            bool betweenUpdates = DateTime.Now - lastUpdate > configCheckInterval;

            // A fresh cache counts as success without contacting the provider.
            if (!betweenUpdates)
                return true;

            Dictionary<string, string> properties = configurationProvider.GetConfiguration();

            // Null means unavailable; lastUpdate keeps its old value, so the next call asks again.
            if (properties == null)
            {
                logger.Warn("SafeQ configuration is not available.");
                return false;
            }

            return Load(properties);
        }

        private bool Load(Dictionary<string, string> properties)
        {
            // Required key: a missing key throws KeyNotFoundException and a value that is not a
            // boolean throws FormatException, and both reach the caller.
            this.isEnabled = Boolean.Parse(properties[keyIsEnabled]);

            // When disabled, this returns before any other field changes and before lastUpdate is
            // set, so earlier values survive and every later access fetches again.
            if (!isEnabled)
            {
                logger.Info("Mobile Print Server is not licensed or enabled in SafeQ.");
                return false;
            }

            // These two keys are required and parsed with no fallback, unlike the values read
            // below.
            this.ignoreMailBody = Boolean.Parse(properties[keyIgnoreMailBody]);
            this.sourceCheckInterval = Int32.Parse(properties[keyCheckTimeout]);
            // An absent key gives an empty string rather than null.
            this.ignoredAttachments = properties.ContainsKey(keyIgnoredAttachments) ? properties[keyIgnoredAttachments] : string.Empty;

            // The nested settings build themselves from the same map; new objects replace the old
            // ones on each reload, so references taken earlier keep the old values.
            this.notification = new NotificationSettings(properties);
            this.smtp = new SmtpClientSettings(properties, handleSslTlsOptionAsStartTls);
            this.finishing = new FinishingSettings(properties);
            this.job = new JobSettings(properties);
            this.emailMessage = new EmailMessageSettings(properties);
            this.convertorLicensePassword = GetLicensePassword(properties);
            this.defaultEncoding = GetEncoding(properties);
            // Optional values: an absent key or text that cannot be converted falls back to the
            // given default, so webServerPort "abc" gives 80.
            this.webServerPort = GetValue(properties, keyWebServerPort, 80);
            this.webServerProtocol = GetValue(properties, keyWebServerProtocol, Uri.UriSchemeHttp);
            this.defaultPaperSize = GetValue(properties, keyDefaultPaperSize, PaperSize.A4);
            this.correctSlideSize = GetValue(properties, keyCorrectSlideSize, true);
            this.spoolerHttpPort = GetValue(properties, keySpoolerHttpPort, 5559);
            this.secureHttp = GetValue(properties, keySecureHttp, true);
            this.securityProtocols = GetValue(properties, keySecurityProtocols, "Tls, Tls11, Tls12");
            this.mailUserSuccess = GetValue(properties, keyMailUserSuccess, false);
            this.mailUserFailure = GetValue(properties, keyMailUserFailure, false);

            Log(properties);
            // Stamped only after all parsing above has succeeded, so a throw leaves the cache due
            // for another fetch.
            lastUpdate = DateTime.Now;
            return true;
        }

        /// <summary>
        /// Converts the string stored under the key to T with the type's TypeDescriptor converter;
        /// any exception during conversion returns defaultValue.
        /// </summary>
        private static T GetValue<T>(Dictionary<string, string> properties, string key, T defaultValue)
        {
            try
            {

                if (!properties.ContainsKey(key))
                    return defaultValue;

                var converter = TypeDescriptor.GetConverter(typeof(T));

                // Enum names match case-insensitively, so defaultPaperSize "letter" gives
                // PaperSize.Letter; text that is not a name throws and is caught as the default.
                if (typeof(T).IsEnum)
                {
                    return (T)Enum.Parse(typeof(T), properties[keyDefaultPaperSize], true);
                }

                // For example, "false" converts for a bool and "8080" for an int.
                return (T)converter.ConvertFromString(properties[key]);
            }
            catch
            {
                return defaultValue;
            }
        }

        private static string GetLicensePassword(Dictionary<string, string> properties)
        {
            var licensePassword = "";

            // A value starting with "code," is decrypted through the string extension; any other
            // value is used as plain text, and an absent key gives an empty string.
            if (properties.ContainsKey(keyConvertorLicensePassword))
                licensePassword = properties[keyConvertorLicensePassword].IsEncrypted()
                    ? properties[keyConvertorLicensePassword].Decrypt()
                    : properties[keyConvertorLicensePassword];

            return licensePassword;
        }

        private static Encoding GetEncoding(Dictionary<string, string> properties)
        {
            try
            {
                // A missing key throws here and, like an unknown encoding name, is caught below.
                var value = properties[keyDefaultEncoding];
                return Encoding.GetEncoding(value.Trim());
            }
            catch (Exception ex)
            {
                // Falls back to UTF-8 and logs at error level instead of failing the load.
                logger.Error(ex, string.Format("Exception occured when trying to get default encoding from SafeQ properties: [{0}]. Using UTF-8.", keyDefaultEncoding));
                return Encoding.UTF8;
            }
        }

        private static void Log(Dictionary<string, string> configurationMap)
        {
            // Set after the first dump; later reloads skip logging even when their values differ.
            if (wasConfigurationLogged)
                return;

            // Builds sorted "key = [value]" lines and masks each value whose key contains "pass"
            // in any case, e.g. mpsConvertorPass = [***].
            var configurationContent = string.Join(Environment.NewLine, configurationMap.Select(c => c.Key + " = [" + (c.Key.IndexOf("pass", StringComparison.OrdinalIgnoreCase) >= 0 ? "***" : c.Value) + "]").OrderBy(c => c));
            logger.Debug(string.Format("SafeQ configuration loaded OK:{0}{1}", Environment.NewLine, configurationContent));
            wasConfigurationLogged = true;
        }
    }
}
