/*
 * Adapts an Aspose.Email MailMessage, as fetched by ImapClient, to EmailMessage. The body counts
 * as HTML or text depending on IsBodyHtml, and only when it is not empty. HTML bodies are saved as
 * MHTML through Aspose. Text bodies are written in the message's own encoding.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Aspose.Email;

namespace MpsDownloader
{
    public class AsposeEmailMessage : EmailMessage
    {
        private readonly MailMessage message;

        public override string Id { get; }

        public override string From => message.From.Address;
        public override string Subject => message.Subject;
        public override IEnumerable<EmailAttachment> Attachments => message.Attachments.Select(att => new AsposeAttachment(att));
        protected override bool HasTextBody => !message.IsBodyHtml && !string.IsNullOrEmpty(message.Body);
        protected override bool HasHtmlBody => message.IsBodyHtml && !string.IsNullOrEmpty(message.Body);
        /// <summary>
        /// Gives the encoding's web name, or null when the message has none. EmailMessage records
        /// it in the metadata only for text bodies.
        /// </summary>
        protected override string BodyEncoding => message.BodyEncoding?.WebName;

        public AsposeEmailMessage(string id, MailMessage message, Options options) : base(options)
        {
            Id = id;
            this.message = message;
        }

        protected override async Task SaveHtmlBody(string path)
        {
            // Saves the whole message, not just its body, in MHTML form with the
            // outline-attachments format option set.
            var mhtmlOptions = SaveOptions.DefaultMhtml;
            mhtmlOptions.MhtFormatOptions = MhtFormatOptions.WriteOutlineAttachments;
            message.Save(path, mhtmlOptions);
        }

        protected override async Task SaveTextBody(string path)
        {
            // Falls back to UTF-8 when the message carries no body encoding. In that case
            // BodyEncoding is null, so the metadata records no encoding.
            using (var writer = new StreamWriter(File.Create(path), message.BodyEncoding ?? Encoding.UTF8))
            {
                await writer.WriteAsync(message.Body).ConfigureAwait(false);
            }
        }
    }
}
