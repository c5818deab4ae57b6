/*
 * Combines several document sources into one. Its Documents stream merges the streams of all
 * sources, and Initialize, Start, Stop and Dispose run on every source in parallel.
 */
using System;
using System.Linq;
using Contracts;
using NLog;

namespace MobilePrint
{
  internal class MergedDocumentSource : IDocumentSource
  {
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    private bool isRunning;

    private IDocumentSource[] sources;

    public MergedDocumentSource(IDocumentSource[] sources)
    {
      this.sources = sources;
    }

    public IObservable<DocumentToPrint> Documents { get; private set; }

    public bool Initialize()
    {
      logger.Info("Initializing [{0}] sources", sources.Length);
      // Documents stays null until Initialize has run, so Initialize must be called before anyone
      // subscribes.
      Documents = System.Reactive.Linq.Observable.Merge(sources.Select(s => s.Documents));
      // The result is true only if every source reports a successful initialization.
      return sources.AsParallel().All(s => s.Initialize());
    }

    public void Start()
    {
      // The flag makes a repeated Start, or a Stop while stopped, do nothing.
      if (isRunning) return;
      isRunning = true;
      sources.AsParallel().ForAll(s => s.Start());
    }

    public void Stop()
    {
      if (!isRunning) return;
      isRunning = false;
      sources.AsParallel().ForAll(s => s.Stop());
    }

    public void Dispose()
    {
      // Sources are set to null after disposal, so a second Dispose call does nothing.
      sources?.AsParallel().ForAll(s => s.Dispose());
      sources = null;
    }
  }
}
