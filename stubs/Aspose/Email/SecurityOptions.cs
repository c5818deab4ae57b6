// Stand-in for Aspose.Email's connection security choice, and the connection that the IMAP and
// POP3 clients of this stand-in share: it hands on to MailKit, connecting and logging in lazily
// on first use, and again after it has been closed.
using System;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using MailKit;
using MailKit.Security;

namespace Aspose.Email.Clients
{
    public enum SecurityOptions
    {
        None,
        Auto,
        SSLImplicit,
        SSLExplicit
    }

    internal sealed class MailSession : IDisposable
    {
        // The SecurityProtocolType values that SslProtocols has under the same numbers.
        private const SecurityProtocolType tlsProtocols = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

        private readonly MailService service;
        private readonly string host;
        private readonly int port;
        private readonly string userName;
        private readonly string password;
        private readonly SecurityOptions securityOptions;

        public MailSession(MailService service, string host, int port, string userName, string password, RemoteCertificateValidationCallback certificateCallback, SecurityOptions securityOptions)
        {
            this.service = service;
            this.host = host;
            this.port = port;
            this.userName = userName;
            this.password = password;
            this.securityOptions = securityOptions;
            if (certificateCallback != null)
                service.ServerCertificateValidationCallback = certificateCallback;
        }

        /// <summary>
        /// Applied on the next connect as MailKit's SslProtocols: Tls, Tls11, Tls12 and Tls13 carry
        /// over, Ssl3 is dropped; with none of them (e.g. SystemDefault) MailKit's default stays.
        /// </summary>
        public SecurityProtocolType SupportedEncryption { get; set; }

        /// <summary>
        /// Connects and logs in unless that is done already. True when a new connection was made.
        /// </summary>
        public bool Open()
        {
            if (service.IsConnected && service.IsAuthenticated)
                return false;
            if (service.IsConnected)
                service.Disconnect(false);

            var protocols = (SslProtocols)(SupportedEncryption & tlsProtocols);
            if (protocols != SslProtocols.None)
                service.SslProtocols = protocols;

            service.Connect(host, port, ToMailKit(securityOptions));
            try
            {
                service.Authenticate(userName, password);
            }
            catch
            {
                service.Disconnect(false);
                throw;
            }
            return true;
        }

        /// <summary>
        /// Closes the connection, with the protocol's log-out when quit is true.
        /// </summary>
        public void Close(bool quit)
        {
            if (service.IsConnected)
                service.Disconnect(quit);
        }

        public void Dispose()
        {
            try
            {
                Close(true);
            }
            finally
            {
                service.Dispose();
            }
        }

        private static SecureSocketOptions ToMailKit(SecurityOptions securityOptions)
        {
            switch (securityOptions)
            {
                case SecurityOptions.None:
                    return SecureSocketOptions.None;
                case SecurityOptions.SSLImplicit:
                    return SecureSocketOptions.SslOnConnect;
                case SecurityOptions.SSLExplicit:
                    return SecureSocketOptions.StartTls;
                default:
                    return SecureSocketOptions.Auto;
            }
        }
    }
}
