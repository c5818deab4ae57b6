/*
 * Exchange client built on the EWS managed API. CreateClient sets process-wide TLS protocols and,
 * optionally, a certificate callback that tolerates chain errors. It then points an
 * ExchangeService at the host's /EWS/Exchange.asmx endpoint with the configured credentials.
 * Message ids are the UniqueId strings of Inbox items, and Fetch and Delete rebuild ItemIds from
 * them to bind each item again.
 */
using System;
using System.Linq;
using System.Net;
using Aspose.Email.Clients;
using Microsoft.Exchange.WebServices.Data;

namespace MpsDownloader
{
    public class EwsClient : EmailClient
    {
        ExchangeService service;

        public EwsClient(Options options) : base(options) { }

        protected override void CreateClient(SecurityOptions securityOptions)
        {
            // ServicePointManager is static, so this applies to every HTTP connection the process
            // makes, not only this service.
            ServicePointManager.SecurityProtocol = options.securityProtocols;

            service = new ExchangeService(ExchangeVersion.Exchange2013)
            {
                Credentials = new WebCredentials(options.UserName, options.Password, options.Domain),
                Url = new Uri(string.Format("https://{0}/EWS/Exchange.asmx", options.Host))
            };

            if (options.IgnoreCertificateChainErrors)
            {
                // Override certificate chains fault
                ServicePointManager.ServerCertificateValidationCallback = ValidateCertificateIgnoringChainErrors;
            }

            // Tracing is decided once at creation: EWS request and response traces go to EwsLogger
            // only if Trace logging was on then.
            if (logger.IsTraceEnabled)
            {
                service.TraceListener = new EwsLogger();
                service.TraceEnabled = true;
                service.TraceFlags = TraceFlags.All;
            }
        }

        protected override void TestConnection()
        {
            // Requesting a single Inbox item exercises the URL and credentials. Any exception goes
            // back to Initialize, which logs it and returns false.
            service.FindItems(WellKnownFolderName.Inbox, new ItemView(1));
        }

        public override void Delete(string id)
        {
            // Binding with an empty property set loads no fields, just enough to delete the item.
            // HardDelete removes it permanently rather than moving it to Deleted Items.
            Microsoft.Exchange.WebServices.Data.EmailMessage.Bind(service, new ItemId(id), new PropertySet())
                .Delete(DeleteMode.HardDelete);
        }

        public override System.Collections.Generic.IEnumerable<string> ListMessageHeaders()
        {
            // Returns at most MaxEmailsPerBatch ids from the first page of the Inbox view.
            return service.FindItems(WellKnownFolderName.Inbox, new ItemView(options.MaxEmailsPerBatch)).Select(item => item.Id.UniqueId);
        }

        public override EmailMessage Fetch(string id)
        {
            // Loads everything EwsEmailMessage reads in one call: MimeContent for the HTML save
            // and charset, both body forms, and the attachments.
            var ewsMessage = Microsoft.Exchange.WebServices.Data.EmailMessage.Bind(service, new ItemId(id),
                new PropertySet(
                    EmailMessageSchema.From,
                    ItemSchema.Subject,
                    ItemSchema.MimeContent,
                    ItemSchema.Body,
                    ItemSchema.TextBody,
                    ItemSchema.HasAttachments,
                    ItemSchema.Attachments));

            return new EwsEmailMessage(ewsMessage, options);
        }
    }
}
