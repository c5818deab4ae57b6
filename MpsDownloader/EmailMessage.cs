/*
 * Turns one fetched message into spool files in options.DocumentPath. Each attachment that is not
 * ignored becomes a document, and so may the body. Every document gets a JSON .ymm metadata file
 * next to it. All files of one Save share a fresh GUID, used both as the file-name prefix and as
 * GroupId, and each metadata file carries the total document count of the group. Save logs any
 * exception and returns false. Subclasses supply the message fields and the code that writes the
 * body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Contracts;
using Newtonsoft.Json;
using NLog;

namespace MpsDownloader
{
    public abstract class EmailMessage
    {
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Upper bound on the full path length, used to budget the name part in GetDocument.
        /// </summary>
        private const int asposeMaxFullFileNameLength = 259;
        /// <summary>
        /// Assigned anew on every Save, so saving the same message twice writes a second,
        /// separately named group.
        /// </summary>
        protected Guid mailGuid;
        /// <summary>
        /// Only its length (16) is used here, subtracted from the file-name budget in GetDocument.
        /// </summary>
        private const string mutualExclusionFolder = @"\MutualExclusion";
        private readonly Options options;

        public abstract string Id { get; }
        public abstract string From { get; }
        public abstract string Subject { get; }
        public abstract IEnumerable<EmailAttachment> Attachments { get; }

        protected abstract bool HasTextBody { get; }
        protected abstract bool HasHtmlBody { get; }
        protected abstract string BodyEncoding { get; }

        protected EmailMessage(Options options)
        {
            this.options = options;
        }

        public async Task<bool> Save()
        {
            try
            {
                mailGuid = Guid.NewGuid();
                logger.Debug($"[{Id}] Extracting documents from mail.");
                await ExtractDocumentsToFiles().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"There was an error during processing message with UniqueId [{Id}].");
                return false;
            }

            return true;
        }

        private async Task ExtractDocumentsToFiles()
        {
            // Uses the same filter as ExtractAttachments, so the count written into every metadata
            // file matches the attachment files actually saved.
            var extractedAttachmentsCount = Attachments.Count(att => !ShouldBeIgnored(att.Name));

            var messageBodySaved = await ExtractBody(extractedAttachmentsCount).ConfigureAwait(false);

            // Example: 2 kept attachments plus a saved body gives a group of 3, and every metadata
            // file in the group says 3.
            var extractedDocumentsCount = extractedAttachmentsCount + (messageBodySaved ? 1 : 0);

            ExtractAttachments(extractedDocumentsCount);
        }

        private async Task<bool> ExtractBody(int extractedAttachmentsCount)
        {
            var ignoreBody = options.IgnoreMailBody;
            // The body is skipped only when IgnoreMailBody is set and at least one attachment is
            // kept. A message with no usable attachments still yields its body as a document.
            var shouldBeSaved = !ignoreBody || extractedAttachmentsCount == 0;
            var emptyBody = !HasTextBody && !HasHtmlBody;
            if (!shouldBeSaved || emptyBody)
            {
                logger.Debug($"[{Id}] Mail body ignored. ignoreMailBody:[{ignoreBody}] numberOfAttachments:[{extractedAttachmentsCount}] emptyBody:[{emptyBody}].");
                return false;
            }

            // The pre-increment passes attachments + 1, the same total ExtractDocumentsToFiles
            // computes once this returns true.
            await SaveBody(++extractedAttachmentsCount).ConfigureAwait(false);
            return true;
        }

        private async Task SaveBody(int extractedDocumentsCount)
        {
            // HTML bodies get .mhtml and text bodies .txt. The subject becomes the readable part
            // of the file name.
            var document = GetDocument(Subject.Trim(), HasHtmlBody ? ".mhtml" : ".txt", mailGuid.ToString(), "-EmailBody-");
            // The metadata file is written before the body itself, and the encoding is recorded
            // only for text bodies.
            SaveDocumentMetaFile(document, extractedDocumentsCount, encoding: HasHtmlBody ? null : BodyEncoding);

            if (HasHtmlBody)
            {
                await SaveHtmlBody(document.FullFileName).ConfigureAwait(false);
            }
            else
            {
                await SaveTextBody(document.FullFileName).ConfigureAwait(false);
            }

            logger.Debug($"[{Id}] Mail body saved as [{document.FileName}] to spool directory.");
        }

        protected abstract Task SaveTextBody(string path);
        protected abstract Task SaveHtmlBody(string path);

        private Document GetDocument(string name, string extension, string uniqueFileNamePrefix, string documentId)
        {
            // Remove chars that are prohibited in file name and limit file name length to maximum allowed by Aspose
            var fixedName = ValidationExtensions.GetValidFileName(name);
            // Example: GUID prefix 36, "-EmailBody-" 11, ".txt" 4, a 20-char DocumentPath, 16 for
            // the folder and 1 separator leave 259-36-11-4-20-16-1 = 171 chars for the name.
            var maxFileNameLength = asposeMaxFullFileNameLength - uniqueFileNamePrefix.Length - documentId.Length - extension.Length
                                    - options.DocumentPath.Length - mutualExclusionFolder.Length - 1; // Folder separator

            var document = new Document
            {
                FileName = uniqueFileNamePrefix + documentId + (fixedName.Length <= maxFileNameLength ? fixedName : fixedName.Substring(0, maxFileNameLength)) + extension
            };

            document.FullFileName = Path.Combine(options.DocumentPath, document.FileName);

            return document;
        }

        /// <summary>
        /// The index i also counts ignored attachments, so ids can have gaps. If attachment 0 is
        /// ignored, the first file saved is -Att1-.
        /// </summary>
        private void ExtractAttachments(int extractedDocumentsCount)
        {
            var attachments = Attachments.ToList();

            for (var i = 0; i < attachments.Count; i++)
            {
                var attachment = attachments[i];
                if (ShouldBeIgnored(attachment.Name))
                {
                    logger.Debug($"[{Id}] Attachment with name [{attachment.Name}] will be ignored.");
                    continue;
                }

                SaveAttachmentToFile(attachment, i, extractedDocumentsCount);
            }
        }

        /// <summary>
        /// The metadata path is the document path with its extension swapped. For example,
        /// "&lt;guid&gt;-Att0-report.pdf" gets "&lt;guid&gt;-Att0-report.ymm". The Att index keeps
        /// these names apart within a message.
        /// </summary>
        protected void SaveDocumentMetaFile(Document document, int extractedDocumentsCount, string fileName = null, string encoding = null)
        {
            var metaFilePath = Path.ChangeExtension(document.FullFileName, ".ymm");
            // Sender goes into both User and Email. The print settings are fixed, and FileName
            // holds the original attachment name, which stays null for the body.
            var metadata = new Metadata
            {
                User = From,
                Email = From,
                Duplex = false,
                BW = false,
                Copies = 1,
                Pages = "All",
                GroupId = mailGuid,
                NumberOfDocumentsInGroup = extractedDocumentsCount,
                OriginalSubject = Subject,
                FileName = fileName,
                Encoding = encoding
            };

            try
            {
                var json = JsonConvert.SerializeObject(metadata);
                File.WriteAllText(metaFilePath, json);
                logger.Debug($"Meta data saved as [{metaFilePath}] to spool directory.");
            }
            catch (Exception ex)
            {
                // A failed metadata write fails the save, so the message is not recorded as processed.
                logger.Error(ex, $"Failed to save meta data to file [{metaFilePath}].");
                throw;
            }
        }

        private void SaveAttachmentToFile(EmailAttachment attachment, int fileId, int extractedDocumentsCount)
        {
            // The extension is split off first so that truncation in GetDocument shortens only the
            // base name.
            var document = GetDocument(Path.GetFileNameWithoutExtension(attachment.Name), Path.GetExtension(attachment.Name), mailGuid.ToString(), $"-Att{fileId}-");
            // Metadata is written before the attachment content. If the metadata write fails, it
            // throws and the content is not saved.
            SaveDocumentMetaFile(document, extractedDocumentsCount, attachment.Name);

            attachment.Save(document.FullFileName);
            logger.Debug($"[{Id}] Attachment [{attachment.Name}] saved as [{document.FileName}] to spool directory.");
        }

        private bool ShouldBeIgnored(string attachmentName)
        {
            // Null or empty names are always ignored. Other names are ignored if they match any
            // configured pattern.
            return string.IsNullOrEmpty(attachmentName) || options.IgnoredAttachments.Any(attachmentName.IsMatchingFilePattern);
        }

        /// <summary>
        /// Pairs the bare spool file name, used in log lines, with its full path under
        /// DocumentPath.
        /// </summary>
        protected struct Document
        {
            public string FileName;
            public string FullFileName;
        }
    }
}
