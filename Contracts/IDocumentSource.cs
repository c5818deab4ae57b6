using System;

namespace Contracts
{
    /// <summary>
    ///     Documents to print source interface.
    /// </summary>
    public interface IDocumentSource : IDisposable
    {
        /// <summary>
        ///     Returns observable collection of documents to print.
        ///     Each new document will be published via observable.
        /// </summary>
        IObservable<DocumentToPrint> Documents { get; }

        /// <summary>
        ///     Initializes document source and returns flag indicating whether
        ///     it was succesfull.
        /// </summary>
        bool Initialize();

        /// <summary>
        ///     Starts document source.
        /// </summary>
        void Start();

        /// <summary>
        ///     Stops documents source. Each received document after that should be re-queued
        ///     (or procesed before stopped).
        /// </summary>
        void Stop();
    }
}
