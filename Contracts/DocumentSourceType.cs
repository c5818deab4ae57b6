/*
 * Where a document came from, with Converted used for derived copies.
 */
namespace Contracts
{
    public enum DocumentSourceType
    {
        Folder,
        Email,
        Unknown,
        Converted
    }
}
