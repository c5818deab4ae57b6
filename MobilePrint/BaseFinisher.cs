/*
 * Implements a document finisher that forwards each non-null document to an optional next finisher
 * and passes Initialize down that chain the same way. A null document is only logged and is never
 * forwarded.
 */
using System.IO;
using Contracts;
using NLog;

namespace MobilePrint
{
  public class BaseFinisher : IDocumentFinisher
  {
    private readonly IDocumentFinisher nextFinisher;

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    public BaseFinisher()
    {
      nextFinisher = null;
    }

    public BaseFinisher(IDocumentFinisher nextFinisher)
    {
      this.nextFinisher = nextFinisher;
    }

    public void Finish(DocumentToPrint document)
    {
      if (document != null)
      {
        var filename = Path.GetFileName(document.FullFileName);
        logger.Debug("Finishing document [{0}]", document);

        // The next finisher runs before the completion log, so an exception it throws propagates
        // and that log is skipped.
        if (nextFinisher != null) nextFinisher.Finish(document);

        logger.Info("Document [{0}] finished.", filename);
      }
      else
        logger.Debug("Null document finish ignored.");
    }

    public void Initialize()
    {
      if (nextFinisher != null) nextFinisher.Initialize();

      logger.Debug("Basic finisher initialized.");
    }
  }
}
