/*
 * Holds the settings for the connection to the Controller, copied from a config element, plus a
 * host list kept in a separate JSON file. The constructor copies the scalar values and then loads
 * the host list immediately. Construction therefore fails when the file is missing, holds JSON
 * null, or holds an empty array. UpdateControllerHosts writes a new list back to that same file.
 */
using NLog;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using Ymq;

namespace Configuration
{
    public class CommunicatorConfiguration
    {
        /// <summary>
        /// Converted from the element's millisecond value, so 30000 becomes 30 seconds.
        /// </summary>
        public readonly TimeSpan ConnectionLostTimeout;
        public readonly int ControllerPort;
        public readonly StoreName CertificateStore;
        public readonly string CertificateThumbprint;
        public readonly bool ValidateServerCertificateHost;
        public readonly Encryption Encryption;

        public List<string> ControllerHosts { get; private set; }

        /// <summary>
        /// The same path is used both for loading and for saving the host list.
        /// </summary>
        private readonly string controllerHostsPath;

        internal CommunicatorConfiguration(CommunicatorElement configurationElement, string controllerHostsPath)
        {
            this.controllerHostsPath = controllerHostsPath;
            ControllerPort = configurationElement.ControllerPort;
            CertificateStore = configurationElement.CertificateStore;
            CertificateThumbprint = configurationElement.CertificateThumbprint;
            ValidateServerCertificateHost = configurationElement.ValidateServerCertificateHost;
            ConnectionLostTimeout = TimeSpan.FromMilliseconds(configurationElement.ConnectionLostTimeout);
            Encryption = configurationElement.Encryption;
            // Loading must come after controllerHostsPath is set, because it reads that field.
            LoadControllerHosts();
        }

        private void LoadControllerHosts()
        {
            if (!File.Exists(controllerHostsPath))
                throw new ConfigurationErrorsException($"Could not load Controller hosts from file [{controllerHostsPath}].");

            var content = File.ReadAllText(controllerHostsPath);
            // The file is expected to hold a JSON array of strings, for example ["host1","host2"].
            ControllerHosts = JsonConvert.DeserializeObject<List<string>>(content);

            // The null check covers a file whose content is the JSON literal null.
            if (ControllerHosts == null || !ControllerHosts.Any())
                throw new ConfigurationErrorsException($"Configuration is not valid. No Controller host is defined in the file [{controllerHostsPath}].");

            logger.Debug($"Controller hosts [{string.Join(", ", ControllerHosts)}] loaded from file [{controllerHostsPath}].");
        }

        /// <summary>
        /// Only the file is rewritten; the ControllerHosts list in memory is left unchanged. Any
        /// write or serialization error is logged and swallowed, so callers are never told about a
        /// failure.
        /// </summary>
        public void UpdateControllerHosts(IEnumerable<string> hosts)
        {
            try
            {

                var content = JsonConvert.SerializeObject(hosts);
                File.WriteAllText(controllerHostsPath, content);

                logger.Debug($"Controller hosts [{string.Join(", ", hosts)}] saved to file [{controllerHostsPath}].");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unable to save Controller hosts.");
            }
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    }
}
