/*
 * HTTP settings for the spooler connection. Port and Secure may be left unset in local config and
 * then filled from sqConfiguration by ApplyRemote. The remaining fields are fixed at construction.
 */
using System;
using System.Configuration;
using System.Xml.Serialization;

namespace Configuration
{
    public class HttpConfiguration
    {
        /// <summary>
        /// These are public nullable fields, because ApplyRemote fills them in after construction.
        /// </summary>
        public int? SpoolerPort = null;
        public bool? Secure = null;

        public readonly bool Compression;
        public readonly int MaxConnections;
        public readonly bool IgnoreCertificateChainErrors;
        public readonly TimeSpan RequestTimeout;

        internal HttpConfiguration(HttpElement http)
        {
            SpoolerPort = http.Port;
            Secure = http.Secure;

            Compression = http.Compression;

            MaxConnections = http.MaxConnections;
            IgnoreCertificateChainErrors = http.IgnoreCertificateChainErrors;
            // The element value is in minutes, so 10 becomes a 10-minute TimeSpan.
            RequestTimeout = TimeSpan.FromMinutes(http.RequestTimeoutInMinutes);
        }

        /// <summary>
        /// Leaves everything at default: null port and secure, no compression, zero connections and
        /// a zero timeout.
        /// </summary>
        internal HttpConfiguration()
        {
        }

        public bool NeedToApplyRemote() => !Secure.HasValue || !SpoolerPort.HasValue;

        /// <summary>
        /// Only a missing value is replaced; a value already set locally always wins.
        /// </summary>
        public void ApplyRemote(SafeQConfiguration sqConfiguration)
        {
            SpoolerPort = SpoolerPort ?? sqConfiguration.SpoolerHttpPort;
            Secure = Secure ?? sqConfiguration.SecureHttp;
        }

    }
}
