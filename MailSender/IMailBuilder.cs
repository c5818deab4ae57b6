/*
 * Builds notification mails for a processed document batch and for service startup.
 */
using System.Collections.Generic;
using Contracts;

namespace MailSender {
    public interface IMailBuilder {
        NotificationMail GetJobProcessingNotification(List<DocumentToPrint> documentsForMail);
        NotificationMail GetStartupNotification();
    }
}
