/*
 * Creates configured SMTP clients, logs the outcome of their asynchronous sends and decides
 * whether a server certificate is accepted. The constructor installs ValidateServerCertificate as
 * the process-wide ServicePointManager callback. As a result, the flag of the most recently
 * constructed instance governs certificate checks for every connection using that manager, not
 * just SMTP.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Configuration;

namespace MailSender {
    public class SmtpHelper {
        /// <summary>
        /// When true, certificates with policy errors are accepted. The flag is read on every
        /// validation, so a change affects later connections.
        /// </summary>
        public bool IgnoreServerCertificate = false;
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public SmtpHelper() {
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
        }

        public void SendingCompletedCallback(object sender, AsyncCompletedEventArgs e) {
            // UserState is the recipient string that MailSender passes to SendAsync.
            var recipient = (string)e.UserState;
            ((SmtpClient)sender).Dispose();

            if (e.Cancelled) {
                logger.Debug($"[{recipient}] Send canceled.");
            }

            if (e.Error != null) {
                logger.Error($"[{recipient}] {e.Error}");
            } else {
                logger.Debug($"Message to {recipient} was successfully sent.");
            }
        }

        public bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain,
            SslPolicyErrors sslPolicyErrors) {
            // With no policy errors the certificate is accepted whatever the flag says.
            if (sslPolicyErrors == SslPolicyErrors.None) {
                return true;
            }

            logger.Debug($"Server certificate validation failed. The certificate is {(IgnoreServerCertificate ? "" : "not ")}ignored.");
            return IgnoreServerCertificate;
        }

        public SmtpClient GetClient(SmtpClientSettings settings) {
            var client = new SmtpClient {
                Host = settings.Host,
                Port = settings.Port,
                EnableSsl = settings.Ssl,
                DeliveryMethod = SmtpDeliveryMethod.Network,
                UseDefaultCredentials = false
            };

            logger.Debug($"Using SMTP settings: host [{client.Host}] port [{client.Port}] ssl [{client.EnableSsl}]");

            // Without a login the client sends no credentials, since default credentials are
            // switched off above.
            if (!string.IsNullOrEmpty(settings.Login)) {
                logger.Debug($"Using login [{settings.Login}].");
                client.Credentials = new NetworkCredential(settings.Login, settings.Password);
            }

            // The handler disposes the client when its send completes, so each returned client
            // serves a single send.
            client.SendCompleted += SendingCompletedCallback;

            // This is only a warning, and the client is returned unchanged.
            if (client.EnableSsl && client.Port == 465) {
                logger.Warn("Port [mailSmtpPort = 465] and SSL or TLS are enabled on SMTP client. " +
                            "This is usually used with SMTP's implicit security mode which is not supported by Mobile Print Server. " +
                            "If any problems occures with SMTP security, try to use port [mailSmtpPort = 587] for explicit security mode.");
            }

            return client;
        }
    }
}
