/*
 * SMTP client settings, either supplied directly or read from a property dictionary. The host
 * comes from mailserver, with mailserverbackup used when that is missing or empty. The port is 0
 * when absent or not a number. The Ssl flag follows mailSmtpEncryption when present, and otherwise
 * the older ssl and tls booleans. The password is decrypted when it is marked as encrypted.
 */
using System;
using System.Collections.Generic;

namespace Configuration
{
    public class SmtpClientSettings
    {
        public string Host { get; }
        public string Login { get; }
        public string Password { get; }
        public bool Ssl { get; }
        public int Port { get; }

        public SmtpClientSettings(string host, string login, string password, bool ssl, int port)
        {
            Host = host;
            Login = login;
            Password = password;
            Ssl = ssl;
            Port = port;
        }

        public SmtpClientSettings(Dictionary<string, string> properties, bool handleSslTlsOptionAsStartTls)
        {
            if (properties.ContainsKey(keySmtpHost))
                Host = properties[keySmtpHost];

            // Also falls back when mailserver is present but empty.
            if (string.IsNullOrEmpty(Host))
                if (properties.ContainsKey(keySmtpHostBackup))
                    Host = properties[keySmtpHostBackup];

            int port;
            if (properties.ContainsKey(keySmtpPort) && int.TryParse(properties[keySmtpPort], out port))
                Port = port;

            // The presence of mailSmtpEncryption alone chooses this path, and the boolean keys are
            // then ignored.
            if (properties.ContainsKey(keySmtpEncryption))
                Ssl = UseSecureConnection(properties, handleSslTlsOptionAsStartTls);
            else
            {
                // True if either legacy flag parses as true. For example, mailSmtpSsl=false with
                // mailSmtpTls=True gives true.
                Ssl = ParseBooleanProperty(properties, keySmtpSsl)
                      || ParseBooleanProperty(properties, keySmtpTls);
            }

            if (properties.ContainsKey(keySmtpLogin))
                Login = properties[keySmtpLogin];

            if (properties.ContainsKey(keySmtpPassword))
                Password = properties[keySmtpPassword].IsEncrypted() ? properties[keySmtpPassword].Decrypt() : properties[keySmtpPassword];
        }

        private static bool ParseBooleanProperty(IReadOnlyDictionary<string, string> properties, string propertyKey)
        {
            bool parseResult;
            if (properties.ContainsKey(propertyKey) && bool.TryParse(properties[propertyKey], out parseResult))
            {
                return parseResult;
            }

            return false;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so starttls throws NotSupportedException. SSL_TLS
        /// maps to the caller's flag instead of to a fixed value.
        /// </summary>
        private static bool UseSecureConnection(IReadOnlyDictionary<string, string> properties, bool handleSslTlsOptionAsStartTls)
        {
            const string sslTlsOption = "SSL_TLS";
            const string startTlsOption = "STARTTLS";
            const string noneOption = "NONE";

            switch (properties[keySmtpEncryption])
            {
                case startTlsOption: return true;
                case sslTlsOption: return handleSslTlsOptionAsStartTls;
                case noneOption: return false;
                default: throw new NotSupportedException($"Configuration property {keySmtpEncryption} has unsupported value {properties[keySmtpEncryption]}");
            }
        }

        private const string keySmtpHost = "mailserver";
        private const string keySmtpHostBackup = "mailserverbackup";
        private const string keySmtpPort = "mailSmtpPort";
        private const string keySmtpSsl = "mailSmtpSsl";
        private const string keySmtpTls = "mailSmtpTls";
        private const string keySmtpEncryption = "mailSmtpEncryption";
        private const string keySmtpLogin = "mailuser";
        private const string keySmtpPassword = "mailpass";
    }
}
