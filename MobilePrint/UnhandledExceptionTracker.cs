using System;
using System.Threading;

namespace MobilePrint
{
  /// <summary>
  /// This service error tracking implementation watches for any unhandled exceptions in the current AppDomain and remembers the status in a thread-safe manner. It is not pausable or resettable.
  /// </summary>
  public sealed class UnhandledExceptionTracker : IErrorTracker
  {
    /// <summary>
    /// Kept as long rather than bool so Interlocked can read and write it atomically; 0 means no
    /// error, 1 means error.
    /// </summary>
    private long isErrorSet = 0;

    /// <summary>
    /// Observes unhandled exceptions when this instance is constructed.
    /// </summary>
    public UnhandledExceptionTracker()
    {
      // The handler is never removed, so the instance lives as long as the AppDomain.
      AppDomain.CurrentDomain.UnhandledException += OnUnhandledExceptionDetected;
    }

    private void OnUnhandledExceptionDetected(object sender, UnhandledExceptionEventArgs e)
    {
      SetError();
    }

    public bool IsErrorSet => Interlocked.Read(ref isErrorSet) != 0;

    public void SetError()
    {
      // Once set the flag never returns to 0; there is no reset.
      Interlocked.Exchange(ref isErrorSet, 1);
    }
  }
}
