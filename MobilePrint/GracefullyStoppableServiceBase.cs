using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using NLog;
using Topshelf;

namespace MobilePrint
{
  /// <summary>
  /// Base class for service that can stop gracefully if they are able to, or terminate by force if they cannot within the given timeout.
  /// </summary>
  public abstract class GracefullyStoppableServiceBase : ServiceControl
  {
    protected readonly IErrorTracker errorTracker;
    protected readonly Logger logger = LogManager.GetCurrentClassLogger();
    protected readonly string productName;

    private readonly IServiceTerminator serviceTerminator;

    protected TimeSpan gracefulServiceStopTimeout;

    public abstract bool Start(HostControl hostControl);

    /// <summary>
    /// Inheritors of this class have to implement their cleanup logic here.
    /// </summary>
    protected abstract void CleanupOnStop();

    /// <summary>
    /// Constructor for <see cref="GracefullyStoppableServiceBase"/>.
    /// </summary>
    /// <param name="errorTracker"><see cref="IErrorTracker"/> instance.</param>
    /// <param name="productName">Product name to be used in logs, status displays and so further.</param>
    /// <param name="gracefulServiceStopTimeout">Timeout for graceful service stop.</param>
    /// <param name="serviceTerminator">Terminates service in case the graceful service stop is unsuccessful.</param>
    protected GracefullyStoppableServiceBase(IErrorTracker errorTracker, string productName, TimeSpan gracefulServiceStopTimeout, IServiceTerminator serviceTerminator)
    {
      this.errorTracker = errorTracker;
      this.productName = productName;
      this.gracefulServiceStopTimeout = gracefulServiceStopTimeout;
      this.serviceTerminator = serviceTerminator;
    }

    /// <summary>
    /// Stops the service - either gracefully or by terminating it.
    /// </summary>
    public bool Stop(HostControl hostControl)
    {
      try
      {
        logger.Info("Stopping service...");
        logger.Debug($"Graceful service stop timeout set to [{gracefulServiceStopTimeout:g}].");

        // The cleanup runs on a pool thread so a hung CleanupOnStop cannot block Stop past the
        // timeout; the task itself is never cancelled.
        Task cleanupTask = Task.Run(() => { CleanupOnStop(); } );
        if (!cleanupTask.Wait(gracefulServiceStopTimeout))
        {
          string message =
            $"Timeout [{gracefulServiceStopTimeout:g}] for graceful service stop has been reached, terminating the service by force";
          // On timeout the process is only killed when an error was recorded; otherwise Stop
          // reports success and lets the host finish.
          if (errorTracker.IsErrorSet)
          {
            LogToEventLog($"{message} with error status.", null, LogLevel.Warn, EventLogEntryType.Warning);
            serviceTerminator.Terminate();
            return false;
          }

          // Returning true here leaves the cleanup task still running in the background.
          LogToEventLog($"{message} WITHOUT error status.", null, LogLevel.Warn, EventLogEntryType.Warning);
          return true;
        }

        logger.Info("Service stopped.");
        return true;
      }
      catch (Exception e)
      {
        string message = $"Error occurred during stopping of {productName}, stopping anyway";
        if (errorTracker.IsErrorSet)
        {
          LogToEventLog($"{message} with error status.", e, LogLevel.Error, EventLogEntryType.Error);
          return true;
        }

        LogToEventLog($"{message} WITHOUT error status.", e, LogLevel.Warn, EventLogEntryType.Warning);
        return true;
      }
    }

    /// <summary>
    /// Writes both to NLog and to the Windows event log, using productName as the event source,
    /// which must be registered for WriteEntry to succeed.
    /// </summary>
    protected virtual void LogToEventLog(string title, Exception exception, LogLevel logLevel, EventLogEntryType logEntryType)
    {
      logger.Log(logLevel, exception, title);

      var eventLogMessage = new StringBuilder();
      eventLogMessage.AppendLine(title);
      if (exception != null)
      {
        eventLogMessage.Append($"Message: {exception.Message}").AppendLine();
        eventLogMessage.Append($"Stack trace: {exception.StackTrace}").AppendLine();
      }
      else
      {
        eventLogMessage.AppendLine("No more information available");
      }

      EventLog.WriteEntry(productName, eventLogMessage.ToString(), logEntryType);
    }
  }
}
