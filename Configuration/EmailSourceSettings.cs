/*
 * Describes one mailbox to poll, and fills in defaults for every optional connection setting. The
 * type decides which settings matter. Exchange ignores port, secure and implicit security mode,
 * while other types ignore domain. A warning is logged when an ignored setting was supplied.
 */
using System;
using System.Collections.Generic;
using Contracts;
using NLog;

namespace Configuration
{
    /// <summary>
    /// As a MarshalByRefObject, an instance passed across AppDomain boundaries is reached through a
    /// proxy rather than copied.
    /// </summary>
    public class EmailSourceSettings : MarshalByRefObject
    {
        public EmailSourceTypes Type { get; }
        public string Host { get; }
        public string Domain { get; }
        public string UserName { get; }
        public string Password { get; }
        public int Port { get; }
        public EmailSecure Secure { get; }
        public bool ImplicitSecurityMode { get; }
        public HashSet<string> IgnoreList { get; }
        public bool IgnoreCertificateChainErrors { get; }
        public TimeSpan NetworkOperationTimeout { get; }
        public int MaxEmailsPerBatch { get; }
        /// <summary>
        /// Built as host-user, so mail.example and bob give mail.example-bob.
        /// </summary>
        public string SourceId => string.Format("{0}-{1}", Host, UserName);

        public EmailSourceSettings(EmailSourceTypes type, string host, string domain, string userName, string password, int? port, EmailSecure? secure, bool? implicitSecurityMode, HashSet<string> ignoreList, bool? ignoreCertificateChainErrors, int? networkOperationTimeout, int? maxEmailsPerBatch)
        {
            Type = type;
            Host = host;
            Domain = domain;
            UserName = userName;
            Password = password;
            // With no list given, the mailbox's own user name is ignored by default.
            IgnoreList = ignoreList ?? new HashSet<string> { userName };
            // Port 995 default for POP3, 993 for the other types, including Exchange, where it is unused.
            Port = port ?? (type == EmailSourceTypes.Pop3 ? 995 : 993);
            // The defaults are: Auto security, implicit security mode on, no ignoring of
            // certificate chain errors, 60 seconds timeout, and 50 emails per batch.
            Secure = secure ?? EmailSecure.Auto;
            ImplicitSecurityMode = implicitSecurityMode ?? true;
            IgnoreCertificateChainErrors = ignoreCertificateChainErrors ?? false;
            NetworkOperationTimeout = TimeSpan.FromSeconds(networkOperationTimeout ?? 60);
            MaxEmailsPerBatch = maxEmailsPerBatch ?? 50;

            // The raw nullable arguments are tested, not the defaulted properties, so the warning
            // fires only for values the caller actually supplied.
            if (Type == EmailSourceTypes.Exchange && (port != null || secure != null || implicitSecurityMode != null))
                logger.Warn("These parameters are not used by [Exchange] type of connection: port, secure, implicitSecurityMode. Values will be ignored.");

            if (Type != EmailSourceTypes.Exchange && !string.IsNullOrEmpty(domain))
                logger.Warn($"Domain could not be set in [{Type}] type of connection. Value will be ignored.");
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    }
}
