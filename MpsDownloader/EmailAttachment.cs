/*
 * Abstracts an email attachment as a name plus a save-to-path operation.
 */
namespace MpsDownloader
{
    public abstract class EmailAttachment
    {
        public abstract string Name { get; }

        public abstract void Save(string path);
    }
}
