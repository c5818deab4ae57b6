/*
 * IMAP client built on Aspose.Email. CreateClient picks the constructor with or without the
 * chain-tolerant certificate callback and sets the allowed TLS protocols. TestConnection selects
 * Inbox, and listing, fetching and deleting then work by IMAP unique id. DestroyClient disposes
 * the Aspose client, logging rather than throwing on failure, and clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aspose.Email.Clients;

namespace MpsDownloader
{
    class ImapClient : EmailClient
    {
        Aspose.Email.Clients.Imap.ImapClient client;

        public ImapClient(Options options) : base(options)
        {
        }

        protected override void TestConnection()
        {
            client.SelectFolder("Inbox");
        }

        protected override void CreateClient(SecurityOptions securityOptions)
        {
            client = (options.IgnoreCertificateChainErrors)
                ? new Aspose.Email.Clients.Imap.ImapClient(options.Host, options.Port, options.UserName, options.Password, ValidateCertificateIgnoringChainErrors, securityOptions)
                : new Aspose.Email.Clients.Imap.ImapClient(options.Host, options.Port, options.UserName, options.Password, securityOptions);

            // Allowed TLS protocol versions come from the same options value that EwsClient
            // applies process-wide.
            client.SupportedEncryption = options.securityProtocols;
        }

        public override IEnumerable<string> ListMessageHeaders()
        {
            // Relies on Initialize having created the client and selected Inbox in TestConnection.
            // Returns at most MaxEmailsPerBatch ids.
            return client.ListMessages(options.MaxEmailsPerBatch).Select(message => message.UniqueId);
        }

        public override EmailMessage Fetch(string id)
        {
            return new AsposeEmailMessage(id, client.FetchMessage(id), options);
        }

        public override void Delete(string id)
        {
            client.DeleteMessage(id);
            // Commits after each single delete so the removal is applied at once rather than left
            // pending in the session.
            client.CommitDeletes();
        }

        protected override void DestroyClient()
        {
            // Covers Dispose before Initialize, or a second Dispose.
            if (client == null) return;

            try
            {
                client.Dispose();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Destroying of Aspose client failed.");
            }
            finally
            {
                // Cleared even when Dispose throws, so a later call does not try to dispose it
                // again.
                client = null;
            }
        }
    }
}
