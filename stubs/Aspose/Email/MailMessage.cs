// Stand-in for Aspose.Email's mail message: a small working replacement that reads a MIME
// message with MimeKit. It gives the sender, subject, body, attachments and the body's views with
// their linked resources; it loads a message from a MIME/MHTML file, and saving it as MHTML
// writes the MIME message itself to the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;

namespace Aspose.Email
{
    [Flags]
    public enum MhtFormatOptions
    {
        None = 0,
        WriteOutlineAttachments = 1
    }

    public abstract class SaveOptions
    {
        /// <summary>
        /// A fresh set of MHTML save options on each call.
        /// </summary>
        public static MhtSaveOptions DefaultMhtml => new MhtSaveOptions();
    }

    public class MhtSaveOptions : SaveOptions
    {
        public MhtFormatOptions MhtFormatOptions { get; set; } = MhtFormatOptions.None;
    }

    public class MailAddress
    {
        internal MailAddress(MailboxAddress mailbox)
        {
            Address = mailbox.Address;
        }

        public string Address { get; }
    }

    /// <summary>
    /// A part that the body refers to: the non-root parts of the multipart/related around it.
    /// </summary>
    public class LinkedResource
    {
        internal LinkedResource(MimeEntity entity, Uri contentBase)
        {
            ContentId = entity.ContentId;
            var location = entity.ContentLocation;
            var baseUri = entity.ContentBase ?? contentBase;
            if (location != null && location.IsAbsoluteUri)
                ContentLink = location;
            else if (location != null && baseUri != null && baseUri.IsAbsoluteUri)
                ContentLink = new Uri(baseUri, location);
        }

        /// <summary>
        /// The Content-ID without its angle brackets, or null.
        /// </summary>
        public string ContentId { get; }

        /// <summary>
        /// The absolute Content-Location, or null when the part has none that can be made absolute.
        /// </summary>
        public Uri ContentLink { get; }
    }

    /// <summary>
    /// One text body part (plain or HTML) with the resources it may refer to.
    /// </summary>
    public class AlternateView
    {
        internal AlternateView(IList<LinkedResource> linkedResources)
        {
            LinkedResources = linkedResources;
        }

        public IList<LinkedResource> LinkedResources { get; }
    }

    public class Attachment
    {
        private readonly MimeEntity entity;

        internal Attachment(MimeEntity entity)
        {
            this.entity = entity;
        }

        /// <summary>
        /// The file name of the part, or null when it has none.
        /// </summary>
        public string Name => entity.ContentDisposition?.FileName ?? entity.ContentType.Name;

        /// <summary>
        /// Writes the decoded content; an attached message is written as its MIME text.
        /// </summary>
        public void Save(string path)
        {
            using (var stream = File.Create(path))
            {
                if (entity is MessagePart messagePart)
                    messagePart.Message?.WriteTo(stream);
                else if (entity is MimePart part)
                    part.Content?.DecodeTo(stream);
            }
        }
    }

    public class MailMessage
    {
        private readonly MimeMessage message;
        private readonly TextPart bodyPart;
        private readonly List<AlternateView> views = new List<AlternateView>();
        private readonly List<Attachment> attachments = new List<Attachment>();

        internal MailMessage(MimeMessage message)
        {
            this.message = message;
            if (message.Body != null)
            {
                bodyPart = FindBody(message.Body);
                Sort(message.Body, new List<LinkedResource>());
            }
        }

        public static MailMessage Load(string fileName)
        {
            return new MailMessage(MimeMessage.Load(fileName));
        }

        /// <summary>
        /// The first mailbox of the From header, or null when there is none.
        /// </summary>
        public MailAddress From
        {
            get
            {
                var mailbox = message.From.Mailboxes.FirstOrDefault();
                return mailbox == null ? null : new MailAddress(mailbox);
            }
        }

        public string Subject => message.Subject ?? string.Empty;

        /// <summary>
        /// The HTML text when the message has an HTML body, else the plain text ("" without either).
        /// </summary>
        public string Body => bodyPart?.Text ?? string.Empty;

        public bool IsBodyHtml => bodyPart != null && bodyPart.IsHtml;

        /// <summary>
        /// The encoding of the body part's charset, or null when it names none or an unknown one.
        /// </summary>
        public Encoding BodyEncoding
        {
            get
            {
                var charset = bodyPart?.ContentType.Charset;
                if (string.IsNullOrEmpty(charset))
                    return null;
                try
                {
                    return Encoding.GetEncoding(charset);
                }
                catch (ArgumentException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The parts that are neither a text body part nor a linked resource of one.
        /// </summary>
        public IList<Attachment> Attachments => attachments;

        /// <summary>
        /// One view for each plain or HTML body part.
        /// </summary>
        public IList<AlternateView> AlternateViews => views;

        /// <summary>
        /// The resources of the view that holds the body, empty when the body has none.
        /// </summary>
        public IList<LinkedResource> LinkedResources { get; private set; } = new List<LinkedResource>();

        /// <summary>
        /// Writes the MIME message to the file, which is the message as MHTML.
        /// </summary>
        public void Save(string path, SaveOptions options)
        {
            message.WriteTo(path);
        }

        /// <summary>
        /// The text part shown as the body: in multipart/alternative the last HTML part, else the
        /// last plain one; in multipart/related its root; in other multiparts the first child that
        /// holds a body.
        /// </summary>
        private static TextPart FindBody(MimeEntity entity)
        {
            switch (entity)
            {
                case MultipartAlternative alternative:
                    var found = alternative.Select(FindBody).Where(part => part != null).ToList();
                    return found.LastOrDefault(part => part.IsHtml) ?? found.LastOrDefault();
                case MultipartRelated related:
                    return related.Root == null ? null : FindBody(related.Root);
                case Multipart multipart:
                    return multipart.Select(FindBody).FirstOrDefault(part => part != null);
                case TextPart text when IsBodyText(text):
                    return text;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Sorts the parts into views (with the resources around them) and attachments.
        /// </summary>
        private void Sort(MimeEntity entity, IList<LinkedResource> resources)
        {
            switch (entity)
            {
                case MultipartRelated related:
                    var root = related.Root;
                    var ownResources = related.Where(child => child != root)
                        .SelectMany(Leaves)
                        .Select(leaf => new LinkedResource(leaf, related.ContentBase ?? message.Body.ContentBase))
                        .ToList();
                    if (root != null)
                        Sort(root, ownResources);
                    break;
                case Multipart multipart:
                    foreach (var child in multipart)
                        Sort(child, resources);
                    break;
                case TextPart text when IsBodyText(text):
                    views.Add(new AlternateView(resources));
                    if (text == bodyPart)
                        LinkedResources = resources;
                    break;
                default:
                    attachments.Add(new Attachment(entity));
                    break;
            }
        }

        private static bool IsBodyText(TextPart text)
        {
            return !text.IsAttachment && (text.IsHtml || text.IsPlain);
        }

        private static IEnumerable<MimeEntity> Leaves(MimeEntity entity)
        {
            return entity is Multipart multipart ? multipart.SelectMany(Leaves) : new[] { entity };
        }
    }
}
