/*
 * Assembles HTML notification mails from configured text fragments. The first document's
 * authentication result chooses the job notification. Only an accepted result lists each document,
 * processed ones first and then by title, with failures in red, followed by any forced finishing
 * options. Recipient and subject also come from the first document. The placeholder
 * #MOBILEWEBINTERFACE# is replaced with the mobile web address of the authenticator's current
 * endpoint. The startup mail goes to the configured admin address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Configuration;
using Contracts;
using RemoteProxies;

namespace MailSender {
    public class MailBuilder : IMailBuilder {
        private const string documentFormatSuccess = "<li>{0}</li>";
        private const string documentFormatFailure = "<li><font color='red'>{0}</font></li>";
        private const string htmlHeader = "<html><head><title>Mobile Print Server report.</title></head><body>";
        private const string htmlFooter = "</body> </html>";
        private const string htmlNewLine = "<br/>";
        private const string htmlDoubleLine = "<br/><br/>";
        private const string htmlList = "<ul>";
        private const string htmlListEnd = "</ul>";
        private readonly IConfiguration configuration;
        private readonly IAuthenticator authenticator;
        /// <summary>
        /// A fixed notice appended to the startup mail, naming the configuration options that turn
        /// that mail off and set its recipient.
        /// </summary>
        private readonly string notificationMessageOption = string.Format("(This email was generated automatically. If you do not want to receive such emails any more, please set configuration option \"{0}\" to false. The addressee is defined by option \"{1}\".)", "send-email-after-startup", "adminEmail");

        public MailBuilder(IConfiguration configuration, IAuthenticator authenticator) {
            this.configuration = configuration;
            this.authenticator = authenticator;
        }

        public NotificationMail GetStartupNotification() {
            // The DNS lookup of the loopback address yields the local host name and runs on every
            // call.
            string mailBody =
                $"<html><body><p> Mobile Print Server hostname: {Dns.GetHostEntry("127.0.0.1").HostName}</p>" +
                $"<p> Time: {DateTime.Now}</p>";
            string endText =
                $"<p>{notificationMessageOption}</p>" +
                $"<p>{configuration.EmailMessage.MailFooter}{htmlNewLine}</p></body></html>";

            mailBody += endText;
            return new NotificationMail(configuration.Notification.Admin, configuration.EmailMessage.AdminMailSubject, mailBody);
        }

        public NotificationMail GetJobProcessingNotification(List<DocumentToPrint> documentsForMail) {
            var header = htmlHeader + configuration.EmailMessage.MailHeader + htmlDoubleLine;
            var footer = htmlDoubleLine + configuration.EmailMessage.MailFooter + htmlDoubleLine + htmlFooter;

            // The list must not be empty, because GetMailBody and the next two lines index element
            // 0. Only that document's authentication result, recipient, subject and finishing
            // options shape the mail.
            var mailBody = header + GetMailBody(documentsForMail) + footer;
            // The replacement covers the whole body, so the placeholder works in the configured
            // header, footer or any message text.
            mailBody = mailBody.Replace("#MOBILEWEBINTERFACE#", configuration.GetMobilePrintWebAddress(authenticator.CurrentEndpoint.Host));
            return new NotificationMail(documentsForMail[0].Metadata.Email, GetSubject(documentsForMail[0]), mailBody);
        }

        private string GetMailBody(List<DocumentToPrint> documentsForMail) {
            // Any result other than Accepted yields one configured message with no document list.
            // An unlisted value leaves an empty body between header and footer.
            switch (documentsForMail[0].AuthenticationResult) {
                case AuthenticationResult.Accepted:
                    return GetMailBodyIfAccepted(documentsForMail);
                case AuthenticationResult.DuplicateUser:
                    return configuration.EmailMessage.MailDuplicateAddress;
                case AuthenticationResult.Refused:
                    return configuration.EmailMessage.MailAuthenticationFailed;
                case AuthenticationResult.ConnectionFailure:
                    return configuration.EmailMessage.MailSendFailed;
                default:
                    return string.Empty;
            }
        }

        private string GetMailBodyIfAccepted(List<DocumentToPrint> documentsForMail) {
            var mailbody = new StringBuilder();

            // Order of parts: success text, job list header, list items, list end, forced
            // finishing options, job list footer.
            mailbody.Append(string.Format("{0}{1}", configuration.EmailMessage.MailSendOk, htmlDoubleLine));
            mailbody.Append(string.Format("{0}{1}{2}", configuration.EmailMessage.JoblistHeader, htmlDoubleLine, htmlList));

            AddDocumentsSuccessToMailBody(documentsForMail, mailbody);

            mailbody.Append(string.Format("{0}{1}", htmlListEnd, htmlNewLine));

            AddFinishingOptionsToMailBody(mailbody, documentsForMail[0]);
            mailbody.Append(configuration.EmailMessage.JoblistFooter);

            return mailbody.ToString();
        }

        private void AddDocumentsSuccessToMailBody(List<DocumentToPrint> documentsForMail, StringBuilder mailbody) {
            // The sort key false comes before true, so processed documents come first and ties are
            // ordered by title. Example: B (processed), A (failed), C (processed) gives B, C, A.
            List<DocumentToPrint> docs = documentsForMail.OrderBy(doc => doc.Status != JobStatus.Processed).ThenBy(doc => doc.GetDocumentTitle()).ToList();
            foreach (var doc in docs) {
                bool success = (doc.Status == JobStatus.Processed);
                // The document text is passed as the format argument, so braces in a title or in
                // configured text are not read as format items.
                mailbody.AppendFormat(success ? documentFormatSuccess : documentFormatFailure, GetDocumentText(doc));
            }
        }

        private void AddFinishingOptionsToMailBody(StringBuilder mailbody, DocumentToPrint document) {
            // && binds tighter than ||, so this returns when there is no print information or
            // neither option is forced.
            if (document.PrintInformation == null || !document.PrintInformation.ForceBw && !document.PrintInformation.ForceDuplex) {
                return;
            }

            mailbody.Append(string.Format("{0} ", configuration.EmailMessage.FinishOptionsForced));
            var forcedFinish = new List<string>();

            if (document.PrintInformation.ForceBw) {
                forcedFinish.Add(configuration.EmailMessage.FinishOptionBw);
            }

            if (document.PrintInformation.ForceDuplex) {
                forcedFinish.Add(configuration.EmailMessage.FinishOptionDuplex);
            }

            // Example: with both options forced the text reads "{FinishOptionsForced}
            // {FinishOptionBw}, {FinishOptionDuplex}".
            mailbody.Append(string.Join(", ", forcedFinish));
            mailbody.Append(htmlDoubleLine);
        }

        private string GetDocumentText(DocumentToPrint document) {
            switch (document.Status) {
                case JobStatus.Processed:
                    // Titles are HTML-encoded because the body is sent as HTML. Configured status
                    // texts are inserted unchanged.
                    return WebUtility.HtmlEncode(document.GetDocumentTitle()) + " " + configuration.EmailMessage.JobSuccess;
                case JobStatus.ProcessingFailed:
                    return WebUtility.HtmlEncode(document.GetDocumentTitle()) + " " + configuration.EmailMessage.JobProcessingFailed;
                case JobStatus.SendFailed:
                    return WebUtility.HtmlEncode(document.GetDocumentTitle()) + " " + configuration.EmailMessage.JobSendFailed;
                // Any other status is reported with the processing-failed text.
                default:
                    return WebUtility.HtmlEncode(document.GetDocumentTitle()) + " " + configuration.EmailMessage.JobProcessingFailed;
            }
        }

        private static string GetSubject(DocumentToPrint document) {
            // Documents that came by email reuse the original mail's subject, and all others use
            // the document title. Both get the "RE: " prefix.
            string subject = document.Source == DocumentSourceType.Email
                ? document.Metadata.OriginalSubject
                : document.GetDocumentTitle();
            return "RE: " + subject;
        }
    }
}
