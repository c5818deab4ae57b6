/*
 * Adapts an EWS FileAttachment to EmailAttachment. Saving calls the managed API's Load(fileName),
 * which downloads the attachment content into that file.
 */
using Microsoft.Exchange.WebServices.Data;

namespace MpsDownloader
{
    public class EwsAttachment : EmailAttachment
    {
        private readonly FileAttachment attachment;
        public override string Name => attachment.Name;

        public EwsAttachment(FileAttachment attachment)
        {
            this.attachment = attachment;
        }

        public override void Save(string path)
        {
            attachment.Load(path);
        }
    }
}
