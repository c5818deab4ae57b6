using Contracts;
using System;

namespace Converters
{
    /// <summary>
    /// Converters are disposable because they may hold running external processes.
    /// </summary>
    public interface IDocumentConverter : IDisposable
    {
        /// <summary>
        /// Initializes the converter.
        /// </summary>
        /// <returns>Boolean information, if the converter initialized without an error.</returns>
        bool Initialize(IConversionConfiguration conversionConfiguration);

        /// <summary>
        /// convert document to pdf file.
        /// </summary>
        /// <param name="document"></param>
        /// <returns>Successfully converted document</returns>
        DocumentToPrint ConvertToPdf(DocumentToPrint document);
    }
}
