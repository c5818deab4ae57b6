using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NLog;

namespace MpsDownloader
{
    /// <summary>
    /// Runs one polling pass per ProcessMessages call. It lists ids on the server, skips ids
    /// already recorded in the processed-ids file (deleting them on the server once more), saves the
    /// rest, records them, then deletes them on the server.
    /// </summary>
    public class EmailProcessor : IDisposable
    {
        EmailClient client;

        readonly Options options;
        static readonly Logger logger = LogManager.GetCurrentClassLogger();
        const string processedMessagesFileName = "ProcessedMessages.mdpm";
        readonly string processedMessagesPath;
        HashSet<string> processedMessages;

        public EmailProcessor(Options options)
        {
            this.options = options;
            // The processed-ids file sits in the spool folder and holds one id per line.
            processedMessagesPath = Path.Combine(options.DocumentPath, processedMessagesFileName);
            client = GetClient(options);
        }

        private static EmailClient GetClient(Options options)
        {
            if(options.Type == EmailType.Imap)
            {
                return new ImapClient(options);
            }
            else if(options.Type == EmailType.Pop3)
            {
                return new Pop3Client(options);
            }
            else if(options.Type == EmailType.Exchange)
            {
                return new EwsClient(options);
            }

            // Any other EmailType value makes construction fail.
            throw new ArgumentOutOfRangeException($"Uknown emailtype [{options.Type}]");
        }

        public async Task<bool> ProcessMessages()
        {
            try
            {
                // The set is reloaded on every pass so it matches the file, which GetMessages
                // rewrites and FetchAndSaveMessages appends to.
                LoadProcessedMessages();

                logger.Trace($"Initializing connection to email server [{options}].");
                // A failed connection returns false without throwing, so the caller sees the same
                // result as for an exception.
                if (!client.Initialize()) { logger.Debug("Failed to initialize email server."); return false; }

                var headersToFetch = GetMessages();

                if (headersToFetch.Count == 0)
                {
                    logger.Trace($"There are no messages to download on the server [{options}].");
                    return true;
                }

                await FetchAndSaveMessages(headersToFetch).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.Debug(ex, $"Failed to process messages on server [{options}].");
                return false;
            }

            return true;
        }

        private void LoadProcessedMessages()
        {
            // A missing file means nothing is recorded yet. Duplicate lines collapse into one
            // entry in the set.
            processedMessages = !File.Exists(processedMessagesPath) ? new HashSet<string>() : new HashSet<string>(File.ReadAllLines(processedMessagesPath));
        }

        private List<string> GetMessages()
        {
            logger.Trace($"Checking for new email messages from [{options}].");
            var downloadedMessages = client.ListMessageHeaders().ToList();

            var messagesToDownload = downloadedMessages
                .Where(id => !String.IsNullOrEmpty(id)) // Ignore messages with empty IDs - not fully received from the server, e.g. network timeout
                .ToList();

            var emptyIdMessages = downloadedMessages.Count() - messagesToDownload.Count();

            if(emptyIdMessages > 0)
            {
                logger.Trace($"[{emptyIdMessages}] messages were not fully read from the server and returned an empty UniqueId. They will not be processed " +
                    $"this time and left for the next timer tick.");
            }

            var notProcessedMessages = messagesToDownload
                // Ignore messages with IDs already processed - their deletion failed, e.g. due to the network timeout,
                // while the downloaded file is already processed - and delete them once more below
                .Where(id => !processedMessages.Contains(id))
                .ToList();

            // Remove already deleted ids from processedMessages
            var intersect = processedMessages.Intersect(messagesToDownload).ToList();
            // The file keeps only recorded ids the server still lists. Example: the file holds
            // A,B,C and the server lists B,C,D. The file becomes B,C, B and C are deleted on the
            // server and D is returned for download.
            File.WriteAllLines(processedMessagesPath, intersect);
            intersect.ForEach(DeleteMessage);

            return notProcessedMessages;
        }

        private async Task FetchAndSaveMessages(List<string> messageHeaders)
        {
            logger.Info($"Processing [{messageHeaders.Count}] new email message(s).");
            foreach (var messageId in messageHeaders)
            {
                // A null message is neither recorded nor deleted, so it is tried again on the next
                // pass.
                var message = FetchMessage(messageId);

                if (message != null)
                {
                    await message.Save().ConfigureAwait(false);
                    // The id is recorded after the files are written and before the server delete.
                    // A delete that throws leaves the message on the server, but on the next pass
                    // it is deleted again instead of being saved twice.
                    File.AppendAllLines(processedMessagesPath, new[] { messageId });  // Add it at the end
                    DeleteMessage(messageId);
                }
            }
        }

        private EmailMessage FetchMessage(string messageId)
        {
            logger.Trace($"Fetching message with UniqueId [{messageId}].");
            var message = client.Fetch(messageId);

            if (message != null)
            {
                logger.Debug($"Message [{messageId}] successfully fetched, from: [{message.From}], subject: [{message.Subject}], " +
                                $"[{message.Attachments.Count()}] attachments: [{String.Join(", ", message.Attachments.Select(a => a.Name))}].");
            }
            else
            {
                logger.Trace($"Message [{messageId}] fetched, but was null... will be fetched next time.");
            }

            return message;
        }

        private void DeleteMessage(string messageId)
        {
            logger.Debug($"Deleting message with UniqueId [{messageId}].");
            client.Delete(messageId);
        }

        /// <summary>
        /// Calling this twice does nothing the second time, because the reference is cleared after
        /// the first call.
        /// </summary>
        public void Dispose()
        {
            if (client != null)
            {
                client.Dispose();
                client = null;
            }
        }
    }
}
