// Stand-in for the EWS attachments of an item: the MIME parts of the .eml file that are not its
// text or HTML body. A part is inline when its Content-Disposition is inline or when it has a
// Content-Id inside a multipart/related. An attached message is an ItemAttachment, any other part
// a FileAttachment whose Load(path) writes the decoded content to a file.

using System.Collections.Generic;
using System.IO;
using MimeKit;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class Attachment
    {
        internal Attachment(MimeEntity entity, bool inRelated, string name)
        {
            Name = name;
            var disposition = entity.ContentDisposition?.Disposition;
            IsInline = string.Equals(disposition, ContentDisposition.Inline, System.StringComparison.OrdinalIgnoreCase)
                || (inRelated && !string.IsNullOrEmpty(entity.ContentId));
        }

        public string Name { get; }
        public bool IsInline { get; }

        /// <summary>
        /// Collects the attachments of a message in the order of its parts.
        /// </summary>
        internal static List<Attachment> FromMessage(ExchangeService service, MimeMessage message)
        {
            var attachments = new List<Attachment>();
            Collect(service, message.Body, false, attachments);
            return attachments;
        }

        private static void Collect(ExchangeService service, MimeEntity entity, bool inRelated, List<Attachment> attachments)
        {
            if (entity is Multipart multipart)
            {
                var related = multipart.ContentType.IsMimeType("multipart", "related");
                foreach (var child in multipart)
                {
                    Collect(service, child, related, attachments);
                }
            }
            else if (entity is MessagePart messagePart)
            {
                var name = messagePart.ContentDisposition?.FileName ?? messagePart.ContentType.Name ?? messagePart.Message?.Subject;
                attachments.Add(new ItemAttachment(messagePart, inRelated, name));
            }
            else if (entity is MimePart part)
            {
                // A text part that is neither marked as an attachment nor named is a body.
                var isBody = part is TextPart && !part.IsAttachment && part.FileName == null;
                if (!isBody)
                {
                    attachments.Add(new FileAttachment(service, part, inRelated));
                }
            }
        }
    }

    public class FileAttachment : Attachment
    {
        private readonly ExchangeService service;
        private readonly MimePart part;

        internal FileAttachment(ExchangeService service, MimePart part, bool inRelated)
            : base(part, inRelated, part.FileName)
        {
            this.service = service;
            this.part = part;
        }

        /// <summary>
        /// Writes the decoded content of the attachment to the file.
        /// </summary>
        public void Load(string fileName)
        {
            service.Trace(TraceFlags.EwsRequest, $"GetAttachment [{Name}] to {fileName}");
            using (var stream = File.Create(fileName))
            {
                part.Content?.DecodeTo(stream);
            }

            service.Trace(TraceFlags.EwsResponse, $"GetAttachment [{Name}]: {new FileInfo(fileName).Length} bytes");
        }
    }

    /// <summary>
    /// An attached message (message/rfc822).
    /// </summary>
    public class ItemAttachment : Attachment
    {
        internal ItemAttachment(MessagePart part, bool inRelated, string name)
            : base(part, inRelated, name)
        {
        }
    }
}
