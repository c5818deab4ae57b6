// Stand-in for the Exchange server that the EWS client talks to: ExchangeService keeps each
// mailbox as a folder of .eml files instead of calling a web service. The root folder is named by
// the environment variable MPS_EXCHANGE_ROOT; $MPS_EXCHANGE_ROOT/<user name>/*.eml is the Inbox of
// that user, and an item's id is its file name without the extension. The Url is kept but never
// contacted, and passwords are not checked: a mailbox folder that does not exist counts as a
// failed login.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public class ExchangeService
    {
        /// <summary>
        /// The environment variable that names the folder holding one subfolder per mailbox.
        /// </summary>
        public const string RootVariable = "MPS_EXCHANGE_ROOT";

        private readonly ExchangeVersion version;

        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
            version = requestedServerVersion;
            TraceFlags = TraceFlags.All;
        }

        public WebCredentials Credentials { get; set; }
        public Uri Url { get; set; }
        public ITraceListener TraceListener { get; set; }
        public bool TraceEnabled { get; set; }
        public TraceFlags TraceFlags { get; set; }

        /// <summary>
        /// Lists at most view.PageSize messages of the folder, ordered by file name. The items
        /// carry only their id.
        /// </summary>
        public FindItemsResults<Item> FindItems(WellKnownFolderName parentFolderName, ItemView view)
        {
            if (view == null)
            {
                throw new ArgumentNullException(nameof(view));
            }

            Trace(TraceFlags.EwsRequest, $"FindItem {parentFolderName} (at most {view.PageSize}) for [{UserName()}] at {Url} ({version})");
            var files = MessageFiles();
            var items = files.Take(view.PageSize)
                .Select(f => (Item)new EmailMessage(this, Path.GetFileNameWithoutExtension(f), f, new PropertySet()))
                .ToList();
            Trace(TraceFlags.EwsResponse, $"FindItem {parentFolderName}: {items.Count} of {files.Count} items");
            return new FindItemsResults<Item>(items);
        }

        /// <summary>
        /// The path of the .eml file that holds the item, or an exception when the mailbox or
        /// the item does not exist.
        /// </summary>
        internal string ItemFile(ItemId id)
        {
            var file = MessageFiles()
                .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == id.UniqueId);
            if (file == null)
            {
                throw new InvalidOperationException($"The item [{id.UniqueId}] does not exist in the mailbox of [{UserName()}].");
            }

            return file;
        }

        internal void Trace(TraceFlags kind, string message)
        {
            if (TraceEnabled && TraceListener != null && (TraceFlags & kind) != 0)
            {
                TraceListener.Trace(kind.ToString(), message);
            }
        }

        private List<string> MessageFiles()
        {
            var folder = MailboxFolder();
            return Directory.EnumerateFiles(folder)
                .Where(f => string.Equals(Path.GetExtension(f), ".eml", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal)
                .ToList();
        }

        private string MailboxFolder()
        {
            if (Url == null)
            {
                throw new InvalidOperationException("The Url property of the ExchangeService must be set.");
            }

            var root = Environment.GetEnvironmentVariable(RootVariable);
            if (string.IsNullOrEmpty(root))
            {
                throw new InvalidOperationException($"The Exchange server stand-in has no mailboxes: the environment variable {RootVariable} is not set.");
            }

            var user = UserName();
            if (string.IsNullOrEmpty(user) || user.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || user == "." || user == ".."
                || user.Contains('/') || user.Contains('\\'))
            {
                throw new InvalidOperationException($"The request failed: login refused for user [{user}].");
            }

            var folder = Path.Combine(root, user);
            if (!Directory.Exists(folder))
            {
                throw new InvalidOperationException($"The request failed: login refused, there is no mailbox for user [{user}] (folder {folder} does not exist).");
            }

            return folder;
        }

        private string UserName()
        {
            return Credentials?.UserName;
        }
    }
}
