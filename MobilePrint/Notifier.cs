/*
 * Mails users the processing result of their documents, then always passes each document on to the
 * next finisher, even if mailing throws. Documents without a group (count zero or one) are judged
 * at once. Grouped documents are collected by group ID under a lock until the expected count
 * arrives, and only then is one mail sent. ShouldSend holds the mail rules, which depend on
 * outcome, source, address and two configuration switches.
 */
using Contracts;
using NLog;
using System;
using System.Collections.Generic;
using IConfiguration = Configuration.IConfiguration;

namespace MobilePrint
{
    public class Notifier : IDocumentFinisher
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// May be null, which ends the chain.
        /// </summary>
        private readonly IDocumentFinisher nextFinisher;
        private readonly IMailSender mailSender;
        private readonly IConfiguration configuration;
        /// <summary>
        /// Maps a group ID to the documents of that group received so far; an entry lives only
        /// until its group is complete.
        /// </summary>
        private readonly Dictionary<Guid, List<DocumentToPrint>> documentsInEmails = new Dictionary<Guid, List<DocumentToPrint>>();

        public Notifier(IDocumentFinisher nextFinisher, IMailSender mailSender, IConfiguration configuration)
        {
            this.mailSender = mailSender;
            this.nextFinisher = nextFinisher;
            this.configuration = configuration;
        }

        public void Initialize()
        {
            if (nextFinisher != null)
            {
                // The next finisher is initialized before this one reports ready.
                nextFinisher.Initialize();
            }

            logger.Debug("Finisher for sending emails has been initialized.");
        }

        public void Finish(DocumentToPrint document)
        {
            try
            {
                SendProcessingResult(document);
            }
            finally
            {
                // The finally block makes the next finisher run even when mailing throws; the
                // exception still propagates afterwards.
                if (nextFinisher != null)
                {
                    nextFinisher.Finish(document);
                }
            }
        }

        private void SendProcessingResult(DocumentToPrint document)
        {
            // Counts of zero or one are treated as a single document and mailed at once. Every
            // document of a group is collected, so the group completes; ShouldSend picks its mail.
            if (document.Metadata.NumberOfDocumentsInGroup <= 1)
            {
                if (ShouldSend(document))
                    mailSender.SendProcessingResult(new List<DocumentToPrint> { document });
            }
            else
            {
                SendGroupProcessingResults(document);
            }
        }

        private void SendGroupProcessingResults(DocumentToPrint document)
        {
            // The lock serializes every read and change of the group dictionary.
            lock (documentsInEmails)
            {
                if (documentsInEmails.ContainsKey(document.Metadata.GroupId))
                {
                    List<DocumentToPrint> documentsInEmail = documentsInEmails[document.Metadata.GroupId];
                    documentsInEmail.Add(document);

                    // The group mail, of the documents that ShouldSend picks, is sent only when the last
                    // expected document arrives; the entry is then removed so the group ID can be reused.
                    if (document.Metadata.NumberOfDocumentsInGroup == documentsInEmail.Count)
                    {
                        documentsInEmails.Remove(document.Metadata.GroupId);

                        var documentsToSend = documentsInEmail.FindAll(ShouldSend);
                        if (documentsToSend.Count > 0)
                            mailSender.SendProcessingResult(documentsToSend);
                    }
                }
                else
                {
                    // The first document of a group opens the entry. For a group of 3, the first
                    // creates [A]; the second makes a count of 2, not 3; the third reaches 3,
                    // removes the entry and mails.
                    documentsInEmails[document.Metadata.GroupId] = new List<DocumentToPrint>() { document };
                }   
            }
        }

        /// <summary>
        /// Failed documents are mailed whenever an address exists and failure mails are enabled.
        /// Processed ones also need the document to come from email and success mails to be
        /// enabled.
        /// </summary>
        public bool ShouldSend(DocumentToPrint document)
        {
            bool hasMailTo = !String.IsNullOrEmpty(document.Metadata.Email);
            bool isFailedDocument = document.Status != JobStatus.Processed;
            bool isSubmittedByEmail = document.Source == DocumentSourceType.Email;
            bool sendNotificationSuccess = configuration.MailUserSuccess;
            bool sendNotificationFailure = configuration.MailUserFailure;

            // Example: a processed document from a non-email source with an address gives false.
            // The same document failed, with failure mails on, gives true.
            bool send = isFailedDocument
                ? hasMailTo && sendNotificationFailure
                : hasMailTo && isSubmittedByEmail && sendNotificationSuccess;

            return send;
        }
    }
}
