/*
 * Reads the "mps" section of an exe-style .config file through System.Configuration and turns it
 * into the immutable MpsConfiguration object. The internal element and collection classes map XML
 * attributes to typed properties. Password getters decrypt stored values when IsEncrypted reports
 * them as encrypted. The MpsConfiguration constructor loads the section and copies values into
 * readonly fields, converting source elements into settings objects. The section's version decides
 * whether communicator/HTTP settings or the legacy print-server list are built. Spool and
 * failed-file paths are derived from a working directory that depends on the process's current
 * directory.
 */
namespace Configuration
{
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using Contracts;
    using NLog;
    using Ymq;

    /// <summary>
    /// BasicMap collection of folder sources. Each entry is identified by the composite key from
    /// FolderSourceElement.Key.
    /// </summary>
    [ConfigurationCollection(typeof(FolderSourceElement), CollectionType = ConfigurationElementCollectionType.BasicMap)]
    internal class FolderSourceCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new FolderSourceElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((FolderSourceElement)element).Key;
        }
    }

    /// <summary>
    /// A single folder source entry. Only path is required; host, user name, password and download
    /// interval may be absent.
    /// </summary>
    internal class FolderSourceElement : ConfigurationElement
    {
        /// <summary>
        /// Identity of the entry within its collection, built from host, path and user name. For
        /// example, host "srv", path "in" and user "bob" give "srv|in|bob". A null part formats as
        /// an empty string, so an entry with only a path gives "|in|".
        /// </summary>
        internal string Key => string.Format("{0}|{1}|{2}", Host, Path, UserName);

        [ConfigurationProperty("host")]
        public string Host => (string)this["host"];

        [ConfigurationProperty("userName")]
        public string UserName => (string)this["userName"];

        [ConfigurationProperty("password")]
        public string Password
        {
            get
            {
                // The raw attribute text is checked with IsEncrypted first. Only then is Decrypt
                // applied; otherwise the value is returned unchanged.
                var password = (string)this["password"];

                if (password.IsEncrypted())
                {
                    password = password.Decrypt();
                }

                return password;
            }
        }

        [ConfigurationProperty("path", IsRequired = true)]
        public string Path => (string)this["path"];

        [ConfigurationProperty("downloadInterval")]
        public int? DownloadInterval => (int?)this["downloadInterval"];
    }

    /// <summary>
    /// Print server collection keyed by PrintServerSettingsElement.Key. Unlike the folder and email
    /// collections, it carries no ConfigurationCollection attribute, so it keeps the base class's
    /// default collection type.
    /// </summary>
    internal class PrintServerConfigurationCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new PrintServerSettingsElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((PrintServerSettingsElement)element).Key;
        }
    }

    /// <summary>
    /// Communicator settings. They are used only when the section version is above 5. An attribute
    /// left out falls back to its DefaultValue: timeout 4000, port 5555, the My certificate store,
    /// host validation on, and no encryption.
    /// </summary>
    internal class CommunicatorElement : ConfigurationElement
    {
        [ConfigurationProperty("connectionLostTimeout", DefaultValue = 4000)]
        [IntegerValidator]
        public virtual int ConnectionLostTimeout => (int)this["connectionLostTimeout"];

        [ConfigurationProperty("controllerPort", DefaultValue = 5555)]
        [IntegerValidator]
        public int ControllerPort => (int)this["controllerPort"];

        [ConfigurationProperty("certificateStore", DefaultValue = StoreName.My)]
        public StoreName CertificateStore => (StoreName)this["certificateStore"];

        [ConfigurationProperty("certificateThumbprint")]
        public string CertificateThumbprint => (string)this["certificateThumbprint"];

        [ConfigurationProperty("validateServerCertificateHost", DefaultValue = true)]
        public bool ValidateServerCertificateHost => (bool)this["validateServerCertificateHost"];

        [ConfigurationProperty("encryption", DefaultValue = Encryption.None)]
        public Encryption Encryption => (Encryption)this["encryption"];
    }

    internal class PrintServerSettingsElement : ConfigurationElement
    {
        public const string PrinterIpRegEx = @"^(?:\b(?:localhost)|(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\b)?$";

        /// <summary>
        /// Key from address and port, for example "localhost|9100". A missing port leaves the part
        /// after the bar empty.
        /// </summary>
        internal string Key => string.Format("{0}|{1}", IpAddress, Port);

        [ConfigurationProperty("hostIP")]
        [RegexStringValidator(PrinterIpRegEx)]
        public string IpAddress => (string)this["hostIP"];

        [ConfigurationProperty("port")]
        public int? Port => (int?)this["port"];

        [ConfigurationProperty("webPort")]
        public int? WebPort => (int?)this["webPort"];

        [ConfigurationProperty("secure")]
        public bool? Secure => (bool?)this["secure"];
    }

    /// <summary>
    /// BasicMap collection of mail sources, keyed by EmailSourceElement.Key.
    /// </summary>
    [ConfigurationCollection(typeof(EmailSourceElement), CollectionType = ConfigurationElementCollectionType.BasicMap)]
    internal class EmailSourceCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new EmailSourceElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((EmailSourceElement)element).Key;
        }
    }

    internal class EmailSourceElement : ConfigurationElement
    {
        /// <summary>
        /// Identity from host, port and user name. The same mailbox on two ports counts as two
        /// distinct entries.
        /// </summary>
        internal string Key => string.Format("{0}|{1}|{2}", Host, Port, UserName);

        /// <summary>
        /// Required together with host, user name and password. The constructor of MpsConfiguration
        /// reads Type.Value directly.
        /// </summary>
        [ConfigurationProperty("type", IsRequired = true)]
        public EmailSourceTypes? Type => (EmailSourceTypes?)this["type"];

        [ConfigurationProperty("host", IsRequired = true)]
        public string Host => (string)this["host"];

        [ConfigurationProperty("userName", IsRequired = true)]
        public string UserName => (string)this["userName"];

        [ConfigurationProperty("password", IsRequired = true)]
        public string Password
        {
            get
            {
                // Same decryption rule as the folder source password: Decrypt runs only when
                // IsEncrypted is true for the stored text.
                var password = (string)this["password"];

                if (password.IsEncrypted())
                {
                    password = password.Decrypt();
                }

                return password;
            }
        }

        [ConfigurationProperty("port")]
        public int? Port => (int?)this["port"];

        [ConfigurationProperty("secure")]
        public EmailSecure? Secure => (EmailSecure?)this["secure"];

        [ConfigurationProperty("implicitSecurityMode")]
        public bool? ImplicitSecurityMode => (bool?)this["implicitSecurityMode"];

        [ConfigurationProperty("numberOfConnections")]
        public int? NumberOfConnections
        {
            set { }
        }

        [ConfigurationProperty("ignoreCertificateChainErrors")]
        public bool? IgnoreCertificateChainErrors => (bool?)this["ignoreCertificateChainErrors"];

        [ConfigurationProperty("networkOperationTimeout")]
        public int? NetworkOperationTimeout => (int?)this["networkOperationTimeout"];

        [ConfigurationProperty("maxEmailsPerBatch")]
        public int? MaxEmailsPerBatch => (int?)this["maxEmailsPerBatch"];

        [ConfigurationProperty("domain")]
        public string Domain => (string)this["domain"];
    }

    /// <summary>
    /// The "mps" configuration section itself. It is obtained only through Load, which opens an
    /// arbitrary file path rather than the running application's own config.
    /// </summary>
    internal class MpsConfigurationElement : ConfigurationSection
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Defaults to 5 when absent. MpsConfiguration treats any value above 5 as the newer layout
        /// (communicator plus HTTP) and 5 or below as the print-server layout.
        /// </summary>
        [ConfigurationProperty("version", DefaultValue = 5)]
        public int Version => (int)this["version"];

        [ConfigurationProperty("securityProtocols")]
        public string SecurityProtocols => (string)this["securityProtocols"];

        [ConfigurationProperty("generalSourceCheckTimeout")]
        public int? SourceCheckInterval => (int?)this["generalSourceCheckTimeout"];

        [ConfigurationProperty("ignoreMailBody")]
        public bool? IgnoreMailBody => (bool?)this["ignoreMailBody"];

        [ConfigurationProperty("mailUserSuccess")]
        public bool? MailUserSuccess => (bool?)this["mailUserSuccess"];

        [ConfigurationProperty("mailUserFailure")]
        public bool? MailUserFailure => (bool?)this["mailUserFailure"];

        [ConfigurationProperty("defaultPaperSize")]
        public PaperSize? DefaultPaperSize => (PaperSize?)this["defaultPaperSize"];

        [ConfigurationProperty("correctSlideSize")]
        public bool? CorrectSlideSize => (bool?)this["correctSlideSize"];

        /// <summary>
        /// Stored as milliseconds. The default 15000 becomes a 15-second TimeSpan in
        /// MpsConfiguration.
        /// </summary>
        [ConfigurationProperty("connectionRecoveryInterval", DefaultValue = 15000)]
        public int ConnectionRecoveryInterval => (int)this["connectionRecoveryInterval"];

        [ConfigurationProperty("folderSources")]
        public FolderSourceCollection FolderSources => (FolderSourceCollection)this["folderSources"];

        [ConfigurationProperty("emailSources")]
        public EmailSourceCollection EmailSources => (EmailSourceCollection)this["emailSources"];

        [ConfigurationProperty("communicator")]
        public CommunicatorElement Communicator => (CommunicatorElement)this["communicator"];

        [ConfigurationProperty("http")]
        public HttpElement Http => (HttpElement)this["http"];

        [ConfigurationProperty("printServers")]
        public PrintServerConfigurationCollection PrintServers => (PrintServerConfigurationCollection)this["printServers"];

        [ConfigurationProperty("failedFiles")]
        public FailedFilesElement FailedFiles => (FailedFilesElement)this["failedFiles"];

        [ConfigurationProperty("localization")]
        public LocalizationElement Localization => (LocalizationElement)this["localization"];

        [ConfigurationProperty("errorRecovery")]
        public ErrorRecoveryElement ErrorRecovery => (ErrorRecoveryElement)this["errorRecovery"];

        [ConfigurationProperty("handleSslTlsMailSmtpEncryptionOptionAsStartTls", DefaultValue = true)]
        public bool HandleSslTlsMailSmtpEncryptionOptionAsStartTls => (bool)this["handleSslTlsMailSmtpEncryptionOptionAsStartTls"];

        /// <summary>
        /// Wraps LoadFromFile so any failure is logged with its exception before propagating. The
        /// bare throw keeps the original stack trace for the caller.
        /// </summary>
        public static MpsConfigurationElement Load(string configPath)
        {
            try
            {
                return LoadFromFile(configPath);
            }
            catch (System.Exception ex)
            {
                logger.Error(ex, "Failed to load configuration.");
                throw;
            }
        }

        private static MpsConfigurationElement LoadFromFile(string configPath)
        {
            // A relative path resolves against the process's current directory. The resolved path
            // is logged before the file is opened.
            var fullPath = System.IO.Path.GetFullPath(configPath);
            logger.Info($"Loading configuration from file [{fullPath}].");

            var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = fullPath };
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

            // The "as" cast yields null when the file has no "mps" section or the section is
            // registered with another type.
            return configuration.GetSection("mps") as MpsConfigurationElement;
        }
    }

    /// <summary>
    /// Immutable snapshot of the "mps" section, built entirely in the constructor. Depending on the
    /// section version, either Communicator and Http are set, or PrintServers is set; the other
    /// side stays null.
    /// </summary>
    public class MpsConfiguration
    {
        public readonly int Version;

        public readonly string SecurityProtocols;

        public readonly int? SourceCheckInterval;

        public readonly bool? IgnoreMailBody;

        public readonly bool? MailUserSuccess;

        public readonly bool? MailUserFailure;

        public readonly PaperSize? DefaultPaperSize;

        public readonly bool? CorrectSlideSize;

        public readonly System.TimeSpan ConnectionRecoveryInterval;

        public readonly CommunicatorConfiguration Communicator;

        public readonly HttpConfiguration Http;

        public readonly List<PrintServerSettings> PrintServers;

        public readonly List<EmailSourceSettings> EmailSources;

        public readonly List<FolderSourceSettings> FolderSources;

        public readonly ErrorRecoverySettings ErrorRecoverySettings;

        public readonly FailedFilesSettings FailedFiles;

        public readonly LocalizationSettings Localization;

        public readonly string SpoolPath;

        /// <summary>
        /// Set by SetWorkingPath during construction. It must be assigned before SpoolPath and
        /// FailedFiles are computed.
        /// </summary>
        private string workingPath;

        public readonly bool HandleSslTlsMailSmtpEncryptionOptionAsStartTls;

        /// <summary>
        /// Loads the section, then copies or converts each setting. Both paths default to relative
        /// names, so they depend on the current directory at construction time.
        /// </summary>
        public MpsConfiguration(
            string configPath = @"MobilePrint.exe.config",
            string controllerHostsPath = @"conf\controllerIPs.config")
        {
            var configurationElement = MpsConfigurationElement.Load(System.IO.Path.GetFullPath(configPath));

            Version = configurationElement.Version;
            SecurityProtocols = configurationElement.SecurityProtocols;

            // Cast exposes the non-generic collection as typed elements. It is enumerated twice
            // below, once for the ignore list and once for the settings.
            var emailSourceElements = configurationElement.EmailSources.Cast<EmailSourceElement>();
            // Every configured mail user name is collected into one set, and that same set
            // instance is handed to each EmailSourceSettings. Duplicate user names collapse to a
            // single entry.
            var ignoreList = new HashSet<string>(emailSourceElements.Select(e => e.UserName));
            EmailSources =
                emailSourceElements.Select(
                    e => new EmailSourceSettings(
                            e.Type.Value,
                            e.Host,
                            e.Domain,
                            e.UserName,
                            e.Password,
                            e.Port,
                            e.Secure,
                            e.ImplicitSecurityMode,
                            ignoreList,
                            e.IgnoreCertificateChainErrors,
                            e.NetworkOperationTimeout,
                            e.MaxEmailsPerBatch))
                    .ToList();

            FolderSources =
                configurationElement.FolderSources.Cast<FolderSourceElement>()
                    .Select(e => new FolderSourceSettings(e)).ToList();

            // Versions above 5 build communicator and HTTP settings, with the controller host file
            // resolved to a full path. Version 5 or lower (including the default) builds
            // PrintServers instead.
            if (configurationElement.Version > 5)
            {
                Communicator = new CommunicatorConfiguration(
                    configurationElement.Communicator,
                    System.IO.Path.GetFullPath(controllerHostsPath));

                Http = new HttpConfiguration(configurationElement.Http);
            }
            else
            {
                PrintServers =
                    configurationElement.PrintServers.Cast<PrintServerSettingsElement>()
                        .Select(e => new PrintServerSettings(e))
                        .ToList();
            }
            
            SourceCheckInterval = configurationElement.SourceCheckInterval;
            IgnoreMailBody = configurationElement.IgnoreMailBody;
            MailUserSuccess = configurationElement.MailUserSuccess;
            MailUserFailure = configurationElement.MailUserFailure;
            DefaultPaperSize = configurationElement.DefaultPaperSize;
            CorrectSlideSize = configurationElement.CorrectSlideSize;
            ConnectionRecoveryInterval =
                System.TimeSpan.FromMilliseconds(configurationElement.ConnectionRecoveryInterval);

            // Must run before the next two statements, because both combine their paths with
            // workingPath.
            SetWorkingPath();

            SpoolPath = System.IO.Path.Combine(workingPath, "Spool");
            // The failed-files folder from the section is passed alongside workingPath rather than
            // combined here.
            FailedFiles =
                new FailedFilesSettings(workingPath, configurationElement.FailedFiles.Folder, configurationElement.FailedFiles.MaxAge);

            Localization = new LocalizationSettings(
                    configurationElement.Localization.Language,
                    configurationElement.Localization.DefaultLanguage);

            this.ErrorRecoverySettings = new ErrorRecoverySettings(
                configurationElement.ErrorRecovery.FileReadAttempts,
                configurationElement.ErrorRecovery.FileReadAttemptDelaySeconds,
                configurationElement.ErrorRecovery.GracefulServiceStopTimeoutSeconds);

            HandleSslTlsMailSmtpEncryptionOptionAsStartTls = configurationElement.HandleSslTlsMailSmtpEncryptionOptionAsStartTls;
        }

        /// <summary>
        /// Uses the current directory as the working path, except when that directory name ends
        /// with "Service" (a case-sensitive match). In that case it appends "..", so a directory
        /// ending in "...\Service" yields "...\Service\.." and spool files go to
        /// "...\Service\..\Spool", a sibling of the Service folder.
        /// </summary>
        private void SetWorkingPath()
        {
            var currentDirectory = System.Environment.CurrentDirectory;
            workingPath = currentDirectory.EndsWith("Service")
                ? System.IO.Path.Combine(currentDirectory, "..")
                : currentDirectory;
        }
    }
}
