// Stand-in for the EWS items: an Item (here always an EmailMessage) is one .eml file of the
// mailbox folder, read for real with MimeKit when Bind asks for more than its id. Delete removes
// the file.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit.Text;

namespace Microsoft.Exchange.WebServices.Data
{
    public class ItemId
    {
        public ItemId(string uniqueId)
        {
            if (string.IsNullOrEmpty(uniqueId))
            {
                throw new ArgumentException("The item id must not be empty.", nameof(uniqueId));
            }

            UniqueId = uniqueId;
        }

        public string UniqueId { get; }

        public override string ToString()
        {
            return UniqueId;
        }
    }

    public class EmailAddress
    {
        internal EmailAddress(string address)
        {
            Address = address;
        }

        public string Address { get; }
    }

    public class MessageBody
    {
        internal MessageBody(BodyType bodyType, string text)
        {
            BodyType = bodyType;
            Text = text;
        }

        public BodyType BodyType { get; }
        public string Text { get; }
    }

    public class MimeContent
    {
        internal MimeContent(string characterSet, byte[] content)
        {
            CharacterSet = characterSet;
            Content = content;
        }

        public string CharacterSet { get; }
        public byte[] Content { get; }
    }

    public class Item
    {
        protected readonly ExchangeService service;
        private readonly string file;
        private readonly PropertySet propertySet;

        private string subject;
        private MessageBody body;
        private MessageBody textBody;
        private MimeContent mimeContent;
        private List<Attachment> attachments;

        internal Item(ExchangeService service, string uniqueId, string file, PropertySet propertySet)
        {
            this.service = service;
            this.file = file;
            this.propertySet = propertySet;
            Id = new ItemId(uniqueId);
        }

        public ItemId Id { get; }
        public string Subject => Loaded(ItemSchema.Subject, subject);
        public MessageBody Body => Loaded(ItemSchema.Body, body);
        public MessageBody TextBody => Loaded(ItemSchema.TextBody, textBody);
        public MimeContent MimeContent => Loaded(ItemSchema.MimeContent, mimeContent);
        public bool HasAttachments => Loaded(ItemSchema.HasAttachments, attachments).Any(a => !a.IsInline);
        public IReadOnlyList<Attachment> Attachments => Loaded(ItemSchema.Attachments, attachments);

        /// <summary>
        /// Removes the item's file from the mailbox folder.
        /// </summary>
        public void Delete(DeleteMode deleteMode)
        {
            service.Trace(TraceFlags.EwsRequest, $"DeleteItem [{Id}] {deleteMode}");
            if (!File.Exists(file))
            {
                throw new InvalidOperationException($"The item [{Id}] does not exist in the mailbox.");
            }

            File.Delete(file);
            service.Trace(TraceFlags.EwsResponse, $"DeleteItem [{Id}]: deleted");
        }

        /// <summary>
        /// Reads the message file with MimeKit and fills the item's properties from it.
        /// </summary>
        protected MimeMessage Load()
        {
            var content = File.ReadAllBytes(file);
            MimeMessage message;
            using (var stream = new MemoryStream(content, false))
            {
                message = MimeMessage.Load(stream);
            }

            subject = message.Subject ?? string.Empty;

            var html = message.HtmlBody;
            var text = message.TextBody;
            body = html != null ? new MessageBody(BodyType.HTML, html) : new MessageBody(BodyType.Text, text ?? string.Empty);
            if (text == null && html != null)
            {
                text = HtmlText.ToPlainText(html);
            }

            textBody = new MessageBody(BodyType.Text, text ?? string.Empty);

            var bodyPart = message.BodyParts.OfType<TextPart>().FirstOrDefault(p => p.IsPlain && !p.IsAttachment)
                ?? message.BodyParts.OfType<TextPart>().FirstOrDefault(p => p.IsHtml && !p.IsAttachment);
            mimeContent = new MimeContent(bodyPart?.ContentType.Charset, content);

            attachments = Attachment.FromMessage(service, message);
            return message;
        }

        protected T Loaded<T>(PropertyDefinition property, T value)
        {
            if (!propertySet.Contains(property))
            {
                // Reading a property that was not loaded throws InvalidOperationException in this
                // stub, whereas the EWS Managed API throws ServiceObjectPropertyException.
                throw new InvalidOperationException($"The property {property.Name} was not loaded: name it in the PropertySet given to Bind.");
            }

            return value;
        }
    }

    public class EmailMessage : Item
    {
        private EmailAddress from;

        internal EmailMessage(ExchangeService service, string uniqueId, string file, PropertySet propertySet)
            : base(service, uniqueId, file, propertySet)
        {
            if (!propertySet.IsEmpty)
            {
                var message = Load();
                var mailbox = message.From.Mailboxes.FirstOrDefault();
                from = mailbox == null ? null : new EmailAddress(mailbox.Address);
            }
        }

        public EmailAddress From => Loaded(EmailMessageSchema.From, from);

        /// <summary>
        /// Reads the message with the given id from the mailbox. Only the id is read unless the
        /// property set names more.
        /// </summary>
        public static EmailMessage Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            if (service == null || id == null || propertySet == null)
            {
                throw new ArgumentNullException(service == null ? nameof(service) : id == null ? nameof(id) : nameof(propertySet));
            }

            service.Trace(TraceFlags.EwsRequest, $"GetItem [{id}] with {propertySet}");
            // An item id that is not in the mailbox gives InvalidOperationException in this stub,
            // whereas the EWS Managed API throws ServiceResponseException.
            var file = service.ItemFile(id);
            var message = new EmailMessage(service, id.UniqueId, file, propertySet);
            service.Trace(TraceFlags.EwsResponse, $"GetItem [{id}]: {new FileInfo(file).Length} bytes");
            return message;
        }
    }

    /// <summary>
    /// Plain text of an HTML body, as the server derives TextBody from it: the text without tags,
    /// scripts and styles, with a line break for each line-breaking element.
    /// </summary>
    internal static class HtmlText
    {
        private static readonly HashSet<HtmlTagId> lineBreaks = new HashSet<HtmlTagId>
        {
            HtmlTagId.Br, HtmlTagId.P, HtmlTagId.Div, HtmlTagId.TR, HtmlTagId.LI, HtmlTagId.Table,
            HtmlTagId.H1, HtmlTagId.H2, HtmlTagId.H3, HtmlTagId.H4, HtmlTagId.H5, HtmlTagId.H6
        };

        private static readonly HashSet<HtmlTagId> hidden = new HashSet<HtmlTagId>
        {
            HtmlTagId.Head, HtmlTagId.Script, HtmlTagId.Style, HtmlTagId.Title
        };

        public static string ToPlainText(string html)
        {
            var text = new StringBuilder();
            var hiddenDepth = 0;
            using (var reader = new StringReader(html))
            {
                var tokenizer = new HtmlTokenizer(reader);
                while (tokenizer.ReadNextToken(out var token))
                {
                    if (token is HtmlTagToken tag)
                    {
                        if (hidden.Contains(tag.Id) && !tag.IsEmptyElement)
                        {
                            hiddenDepth = Math.Max(0, hiddenDepth + (tag.IsEndTag ? -1 : 1));
                        }
                        else if (lineBreaks.Contains(tag.Id) && (tag.Id == HtmlTagId.Br || tag.IsEndTag))
                        {
                            text.Append('\n');
                        }
                    }
                    else if (token is HtmlDataToken data && token.Kind == HtmlTokenKind.Data && hiddenDepth == 0)
                    {
                        text.Append(Regex.Replace(data.Data, @"\s+", " "));
                    }
                }
            }

            var lines = text.ToString().Split('\n').Select(l => l.Trim());
            return Regex.Replace(string.Join("\r\n", lines), @"(\r\n){3,}", "\r\n\r\n").Trim();
        }
    }
}
