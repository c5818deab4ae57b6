/*
 * Wraps a Topshelf host control and passes time requests, stop and restart straight through. It
 * adds a stop that first records an error in the shared error tracker.
 */
using System;
using Topshelf;

namespace MobilePrint
{
  public class HostControlWithErrorTracking : IHostControlWithErrorTracking
  {
    private readonly HostControl hostControl;
    private readonly IErrorTracker errorTracker;

    public HostControlWithErrorTracking(HostControl hostControl, IErrorTracker errorTracker)
    {
      this.hostControl = hostControl;
      this.errorTracker = errorTracker;
    }

    public void RequestAdditionalTime(TimeSpan timeRemaining)
    {
      hostControl.RequestAdditionalTime(timeRemaining);
    }

    public void Stop()
    {
      hostControl.Stop();
    }

    public void Restart()
    {
      hostControl.Restart();
    }

    public void StopWithError()
    {
      // The error is set before stopping, so any code that checks the tracker during shutdown
      // already sees it.
      errorTracker.SetError();
      hostControl.Stop();
    }
  }
}
