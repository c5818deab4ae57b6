/*
 * Holds the recipient, subject and HTML body of one mail, set only through the constructor.
 */
namespace MailSender {
    public class NotificationMail {
        public NotificationMail(string recipient, string subject, string body) {
            Recipient = recipient;
            Subject = subject;
            Body = body;
        }
        public string Body { get; private set; }
        public string Subject { get; private set; }
        public string Recipient { get; private set; }
    }
}
