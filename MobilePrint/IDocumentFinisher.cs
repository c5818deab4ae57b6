/*
 * Contract for steps run at startup and after each document's processing.
 */
using Contracts;

namespace MobilePrint
{
    public interface IDocumentFinisher
    {
        void Finish(DocumentToPrint document);
        void Initialize();
    }
}
