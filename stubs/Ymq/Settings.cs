// Stand-in for the Ymq messaging library: connection and security settings. They only keep the
// values given; the connection-lost timeout also bounds how long a reconnect is tried.
using System;
using System.Security.Cryptography.X509Certificates;

namespace Ymq
{
    public class SecuritySettings
    {
        public string Thumbprint { get; }
        public StoreName Store { get; }
        public bool ValidateServerCertificateHost { get; }
        public Encryption Encryption { get; }

        public SecuritySettings(string thumbprint, StoreName store, bool validateServerCertificateHost, Encryption encryption)
        {
            Thumbprint = thumbprint;
            Store = store;
            ValidateServerCertificateHost = validateServerCertificateHost;
            Encryption = encryption;
        }
    }

    public class ConnectionSettings
    {
        public string PeerName { get; }
        public string ApplicationName { get; }

        /// <summary>Null means no encryption.</summary>
        public SecuritySettings Security { get; }

        public TimeSpan ConnectionLostTimeout { get; }

        public ConnectionSettings(string peerName, string applicationName, SecuritySettings security, TimeSpan connectionLostTimeout)
        {
            PeerName = peerName;
            ApplicationName = applicationName;
            Security = security;
            ConnectionLostTimeout = connectionLostTimeout;
        }
    }
}
