/*
 * A printer takes one document and prints it.
 */
namespace Contracts
{
    public interface IDocumentPrinter
    {
        void PrintDocument(DocumentToPrint document);
    }
}
