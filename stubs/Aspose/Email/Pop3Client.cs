// Stand-in for Aspose.Email's POP3 client: a small working client that hands on to MailKit.
// It connects and logs in on first use. Message ids are the POP3 unique ids (UIDL). A POP3
// server removes deleted messages only when the session ends with QUIT, so CommitDeletes ends
// the session that way and the next call opens a new one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;

namespace Aspose.Email.Clients.Pop3
{
    public class Pop3MessageInfo
    {
        internal Pop3MessageInfo(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public string UniqueId { get; }
    }

    public class Pop3Client : IDisposable
    {
        private readonly MailKit.Net.Pop3.Pop3Client client = new MailKit.Net.Pop3.Pop3Client();
        private readonly MailSession session;
        // The unique ids of this session by message index, and the indexes deleted in it.
        private IList<string> uniqueIds;
        private readonly HashSet<int> deleted = new HashSet<int>();

        public Pop3Client(string host, int port, string username, string password, SecurityOptions securityOptions)
            : this(host, port, username, password, null, securityOptions)
        {
        }

        public Pop3Client(string host, int port, string username, string password, RemoteCertificateValidationCallback certificateVerificationCallback, SecurityOptions securityOptions)
        {
            session = new MailSession(client, host, port, username, password, certificateVerificationCallback, securityOptions);
        }

        public SecurityProtocolType SupportedEncryption
        {
            get => session.SupportedEncryption;
            set => session.SupportedEncryption = value;
        }

        public int GetMessageCount()
        {
            return Client().GetMessageCount();
        }

        /// <summary>
        /// The messages on the server, less those deleted in this session.
        /// </summary>
        public IList<Pop3MessageInfo> ListMessages()
        {
            var ids = UniqueIds();
            return Enumerable.Range(0, ids.Count)
                .Where(index => !deleted.Contains(index))
                .Select(index => new Pop3MessageInfo(ids[index]))
                .ToList();
        }

        public MailMessage FetchMessage(string uniqueId)
        {
            return new MailMessage(Client().GetMessage(IndexOf(uniqueId)));
        }

        /// <summary>
        /// Marks the message for deletion; CommitDeletes makes the server remove it.
        /// </summary>
        public void DeleteMessage(string uniqueId)
        {
            var index = IndexOf(uniqueId);
            Client().DeleteMessage(index);
            deleted.Add(index);
        }

        /// <summary>
        /// Ends the session with QUIT when messages were deleted in it, which makes the server
        /// remove them.
        /// </summary>
        public void CommitDeletes()
        {
            if (deleted.Count == 0)
                return;
            session.Close(true);
            Forget();
        }

        /// <summary>
        /// Undoes the deletes not committed (RSET), then ends the session with QUIT.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (client.IsConnected && client.IsAuthenticated && deleted.Count > 0)
                    client.Reset();
            }
            finally
            {
                session.Dispose();
            }
        }

        private MailKit.Net.Pop3.Pop3Client Client()
        {
            if (session.Open())
                Forget();
            return client;
        }

        private IList<string> UniqueIds()
        {
            var pop3 = Client();
            if (uniqueIds == null)
                uniqueIds = pop3.GetMessageUids();
            return uniqueIds;
        }

        private int IndexOf(string uniqueId)
        {
            var index = UniqueIds().IndexOf(uniqueId);
            if (index < 0 || deleted.Contains(index))
                throw new ArgumentException($"No message with the unique id [{uniqueId}] is on the server.", nameof(uniqueId));
            return index;
        }

        private void Forget()
        {
            uniqueIds = null;
            deleted.Clear();
        }
    }
}
