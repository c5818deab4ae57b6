/*
 * Sends notification mails built by the mail builder through an SMTP client from the helper. Both
 * public entry points go through one private Send. Send skips sending and logs a warning when mail
 * is disabled or the recipient is empty. The startup mail is also gated by its own option. Sending
 * is asynchronous, and the helper's completion handler logs the outcome and disposes the client.
 */
using System.Collections.Generic;
using System.Net.Mail;
using Configuration;
using Contracts;

namespace MailSender {
    public class MailSender : IMailSender {
        private readonly IConfiguration configuration;
        private readonly SmtpHelper smtpHelper;
        private readonly IMailBuilder mailBuilder;
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public MailSender(IConfiguration configuration, SmtpHelper smtpHelper, IMailBuilder mailBuilder) {
            this.mailBuilder = mailBuilder;
            this.smtpHelper = smtpHelper;
            this.configuration = configuration;
        }

        public void SendProcessingResult(List<DocumentToPrint> documentsForMail) {
            Send(mailBuilder.GetJobProcessingNotification(documentsForMail));
        }

        public void SendStartupNotification() {
            // When this option is off, nothing is built or logged.
            if (configuration.Notification.SendMailAfterStartup) {
                Send(mailBuilder.GetStartupNotification());
            }
        }

        private void Send(NotificationMail message) {
            if (configuration.CanSendMail && !string.IsNullOrEmpty(message.Recipient)) {
                logger.Debug($"Sending mail [{message.Subject}] from [{configuration.Notification.From}] to [{message.Recipient}] with body [{message.Body}]");
                var mail = new MailMessage(configuration.Notification.From, message.Recipient, message.Subject, message.Body) {
                    IsBodyHtml = true
                };
                // SendAsync returns before delivery. The recipient is passed as user state for the
                // completion log, and a new client is created for each mail.
                smtpHelper.GetClient(configuration.Smtp).SendAsync(mail, message.Recipient);
            } else {
                logger.Warn($"Notification email to [{message.Recipient ?? string.Empty}] with subject [{message.Subject}] could not be sent.");
            }
        }
    }
}
