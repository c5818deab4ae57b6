/*
 * Base class for mail-server clients. Initialize builds the concrete client from the configured
 * security mode and then runs a cheap test call. A failed test is logged and reported as false
 * instead of thrown. Subclasses supply creation, the test, listing ids, fetching and deleting.
 * List, fetch and delete all use the client that Initialize created, so Initialize must run first.
 * Dispose calls DestroyClient, which does nothing unless a subclass overrides it.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Aspose.Email.Clients;
using Contracts;
using NLog;

namespace MpsDownloader
{
    public abstract class EmailClient : IDisposable
    {
        protected readonly Options options;
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The certificate errors that ValidateCertificateIgnoringChainErrors masks out: chain
        /// problems and a host-name mismatch.
        /// </summary>
        protected const SslPolicyErrors selfSignedCertificateErrors = SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch;

        protected EmailClient(Options options)
        {
            this.options = options;
        }

        public bool Initialize()
        {
            // Runs outside the try, so an exception while building the client reaches the caller
            // instead of returning false.
            CreateClient(GetSecurityOptions());

            logger.Trace("Trying to connect to the email server [{0}] via Aspose Email client.", options);

            try
            {
                TestConnection();
                logger.Trace("Connection to the email server [{0}] sucessfull.", options);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error while connecting to the email server [{0}].", options);
            }

            return false;
        }

        protected SecurityOptions GetSecurityOptions()
        {
            switch (options.Secure)
            {
                case EmailSecure.False:
                    return SecurityOptions.None;
                case EmailSecure.Auto:
                    return SecurityOptions.Auto;
                default:
                    // Any Secure value other than False or Auto means SSL. ImplicitSecurityMode
                    // picks implicit SSL over explicit (upgrade after connect).
                    return (options.ImplicitSecurityMode) ? SecurityOptions.SSLImplicit : SecurityOptions.SSLExplicit;
            }
        }

        /// <summary>
        /// Example: errors of ChainErrors|NameMismatch mask to None, so the certificate is
        /// accepted. If RemoteCertificateNotAvailable is set, it survives the mask and the
        /// certificate is rejected.
        /// </summary>
        protected bool ValidateCertificateIgnoringChainErrors(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Ignoring certificate with all chain errors (including self-signed certificate errors)
            return (sslPolicyErrors & ~selfSignedCertificateErrors) == SslPolicyErrors.None;
        }

        protected abstract void CreateClient(SecurityOptions securityOptions);
        protected abstract void TestConnection();
        public abstract void Delete(string id);
        public abstract IEnumerable<string> ListMessageHeaders();
        public abstract EmailMessage Fetch(string id);

        public void Dispose()
        {
            DestroyClient();
        }

        protected virtual void DestroyClient()
        { }
    }
}
