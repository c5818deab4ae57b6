using System.Collections.Generic;

namespace Contracts
{
    // Interface for sending mails
    public interface IMailSender
    {
        // Sends startup notification email
        void SendStartupNotification();

        // Sends email with information about processed documents.
        void SendProcessingResult(List<DocumentToPrint> documentsForMail);
    }
}
