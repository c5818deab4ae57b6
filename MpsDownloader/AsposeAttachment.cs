/*
 * Adapts an Aspose.Email attachment to EmailAttachment, passing the name through and saving the
 * attachment to the given path with Aspose.
 */
using Aspose.Email;

namespace MpsDownloader
{
    public class AsposeAttachment : EmailAttachment
    {
        private readonly Attachment attachment;
        public override string Name => attachment.Name;

        public AsposeAttachment(Attachment attachment)
        {
            this.attachment = attachment;
        }

        public override void Save(string path)
        {
            attachment.Save(path);
        }
    }
}
