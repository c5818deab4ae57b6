/*
 * Adapts a bound EWS message to EmailMessage. Only non-inline file attachments count as documents.
 * Body.BodyType decides whether the body is treated as text or HTML. An HTML body is saved as the
 * message's raw MIME bytes. A text body is saved as Body.Text, encoded with the MIME charset or
 * UTF-8.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Exchange.WebServices.Data;

namespace MpsDownloader
{
    public class EwsEmailMessage : EmailMessage
    {
        private readonly Microsoft.Exchange.WebServices.Data.EmailMessage message;

        public override string Id => message.Id.ToString();
        public override string From => message.From.Address;
        public override string Subject => message.Subject;

        /// <summary>
        /// Returns an empty array when HasAttachments is false. Otherwise inline attachments and
        /// non-file attachments such as attached items are dropped.
        /// </summary>
        public override IEnumerable<EmailAttachment> Attachments => !message.HasAttachments ? (IEnumerable<EmailAttachment>)new EmailAttachment[0] :
                message.Attachments.Where(a => !a.IsInline && a as FileAttachment != null).Select(a => new EwsAttachment(a as FileAttachment));
        protected override bool HasTextBody => (message.Body.BodyType == BodyType.Text) ? !string.IsNullOrEmpty(message?.TextBody?.Text) : false;
        protected override bool HasHtmlBody => (message.Body.BodyType == BodyType.HTML) ? !string.IsNullOrEmpty(message?.Body?.Text) : false;
        /// <summary>
        /// The charset of the MIME content, which may be null. SaveTextBody then uses UTF-8, and
        /// the metadata gets no encoding.
        /// </summary>
        protected override string BodyEncoding => message.MimeContent.CharacterSet;

        public EwsEmailMessage(Microsoft.Exchange.WebServices.Data.EmailMessage message, Options options) : base(options)
        {
            this.message = message;
        }

        protected override async Task SaveTextBody(string path)
        {
            using (var writer = new StreamWriter(File.Create(path), BodyEncoding != null ? Encoding.GetEncoding(BodyEncoding) : Encoding.UTF8))
            {
                // Written in the encoding that BodyEncoding names, which the metadata records.
                await writer.WriteAsync(message.Body.Text).ConfigureAwait(false);
            }
        }

        protected override async Task SaveHtmlBody(string path)
        {
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                // Writes the full MIME message, headers and all parts, byte for byte into the
                // .mhtml file.
                await fs.WriteAsync(message.MimeContent.Content, 0, message.MimeContent.Content.Length).ConfigureAwait(false);
            }
        }
    }
}
