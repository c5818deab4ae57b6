/*
 * Reads HTTP attributes from config. Compression, maxConnections, requestTimeoutInMinutes and
 * ignoreCertificateChainErrors have defaults. Port and secure are nullable and have none, so
 * HttpConfiguration can tell when they are unset.
 */
using System.Configuration;

namespace Configuration
{
    internal class HttpElement : ConfigurationElement
    {
        [ConfigurationProperty("port")]
        public virtual int? Port => (int?)this["port"];

        [ConfigurationProperty("secure")]
        public virtual bool? Secure => (bool?)this["secure"];

        [ConfigurationProperty("compression", DefaultValue = true)]
        public virtual bool Compression => (bool)this["compression"];

        [ConfigurationProperty("maxConnections", DefaultValue = 100)]
        public virtual int MaxConnections => (int)this["maxConnections"];

        [ConfigurationProperty("requestTimeoutInMinutes", DefaultValue = 10)]
        public virtual int RequestTimeoutInMinutes => (int)this["requestTimeoutInMinutes"];

        /// <summary>
        /// Defaults to false when the attribute is absent.
        /// </summary>
        [ConfigurationProperty("ignoreCertificateChainErrors", DefaultValue = false)]
        public virtual bool IgnoreCertificateChainErrors => (bool)this["ignoreCertificateChainErrors"];
    }
}
