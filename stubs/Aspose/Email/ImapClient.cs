// Stand-in for Aspose.Email's IMAP client: a small working client that hands on to MailKit.
// It connects and logs in on first use. Message ids are the IMAP UIDs of the selected folder
// (Inbox unless another was selected), written as decimal strings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using MailKit;
using MailKit.Search;

namespace Aspose.Email.Clients.Imap
{
    public class ImapMessageInfo
    {
        internal ImapMessageInfo(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public string UniqueId { get; }
    }

    public class ImapClient : IDisposable
    {
        private readonly MailKit.Net.Imap.ImapClient client = new MailKit.Net.Imap.ImapClient();
        private readonly MailSession session;
        private string folderName = "INBOX";
        private IMailFolder folder;

        public ImapClient(string host, int port, string username, string password, SecurityOptions securityOptions)
            : this(host, port, username, password, null, securityOptions)
        {
        }

        public ImapClient(string host, int port, string username, string password, RemoteCertificateValidationCallback certificateVerificationCallback, SecurityOptions securityOptions)
        {
            session = new MailSession(client, host, port, username, password, certificateVerificationCallback, securityOptions);
        }

        public SecurityProtocolType SupportedEncryption
        {
            get => session.SupportedEncryption;
            set => session.SupportedEncryption = value;
        }

        /// <summary>
        /// Opens the folder for reading and writing; later calls act on it.
        /// </summary>
        public void SelectFolder(string name)
        {
            folderName = name;
            folder = null;
            Folder();
        }

        /// <summary>
        /// The messages of the selected folder that are not marked as deleted, oldest first, at
        /// most max of them (all when max is not positive).
        /// </summary>
        public IList<ImapMessageInfo> ListMessages(int max)
        {
            IEnumerable<UniqueId> uids = Folder().Search(SearchQuery.NotDeleted).OrderBy(uid => uid.Id);
            if (max > 0)
                uids = uids.Take(max);
            return uids.Select(uid => new ImapMessageInfo(uid.Id.ToString())).ToList();
        }

        public MailMessage FetchMessage(string uniqueId)
        {
            return new MailMessage(Folder().GetMessage(ToUid(uniqueId)));
        }

        /// <summary>
        /// Marks the message \Deleted; CommitDeletes removes it.
        /// </summary>
        public void DeleteMessage(string uniqueId)
        {
            Folder().Store(ToUid(uniqueId), new StoreFlagsRequest(StoreAction.Add, MessageFlags.Deleted) { Silent = true });
        }

        /// <summary>
        /// Expunges the selected folder: the messages marked \Deleted are removed.
        /// </summary>
        public void CommitDeletes()
        {
            Folder().Expunge();
        }

        /// <summary>
        /// Logs out and disconnects.
        /// </summary>
        public void Dispose()
        {
            session.Dispose();
        }

        private IMailFolder Folder()
        {
            if (session.Open())
                folder = null;
            if (folder == null || !folder.IsOpen)
            {
                folder = string.Equals(folderName, "INBOX", StringComparison.OrdinalIgnoreCase) ? client.Inbox : client.GetFolder(folderName);
                folder.Open(FolderAccess.ReadWrite);
            }
            return folder;
        }

        private static UniqueId ToUid(string uniqueId)
        {
            UniqueId uid;
            if (!UniqueId.TryParse(uniqueId, out uid))
                throw new ArgumentException($"[{uniqueId}] is not an IMAP message id.", nameof(uniqueId));
            return uid;
        }
    }
}
