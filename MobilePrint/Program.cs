/*
 * Entry point that hosts MobilePrintService with Topshelf under the local system account and
 * returns Topshelf's exit code as the process exit code. The service name depends on the
 * assembly's major version. Unhandled exceptions go to the NLog log and the Windows event log, and
 * crash recovery restarts the service.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Common;
using NLog;
using Topshelf;

namespace MobilePrint
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var serviceMajorVersion = Assembly.GetExecutingAssembly().GetName().Version.Major;
            // A major version of 5 selects the first name; 6 or higher selects the second.
            var serviceName = serviceMajorVersion < 6 ? "TorleTecMobilePrintServer" : "TorleTecSQ-MPS";

            // Hooked before the host runs, so exceptions escaping at any point during the run are
            // logged.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            return (int) HostFactory.Run(service =>
            {
                service.Service(() => new MobilePrintService(new UnhandledExceptionTracker()));
                service.RunAsLocalSystem();
                service.SetDisplayName("TorleTec SafeQ Mobile Print Server");
                service.SetServiceName(serviceName);
                service.SetDescription(
                    $"Receives print jobs submitted to a mailbox or hot folder (e.g. via a web interface), converts them to PDF, and delivers them to TorleTec SafeQ{(serviceMajorVersion < 6 ? "" : " FlexiSpooler")}.");
                service.EnableServiceRecovery(config =>
                {
                    // OnCrashOnly applies the recovery actions only when the service crashes.
                    config.OnCrashOnly();
                    // Three one-minute restarts cover the first, second and later failures.
                    config.RestartService(1);
                    config.RestartService(1);
                    config.RestartService(1);
                });
            });
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The as cast gives null for a non-Exception object; both loggers accept null.
            Exception exception = e.ExceptionObject as Exception;
            LogToMPSLog(exception);
            LogToEventLog("Unhandled exception", exception, EventLogEntryType.Error);
        }

        private static void LogToEventLog(string title, Exception e, EventLogEntryType level)
        {
            var logText = new StringBuilder();
            logText.AppendLine(title);

            if (e != null)
            {
                logText.AppendFormat("Message: {0}", e.Message).AppendLine();
                logText.AppendFormat("Stack trace: {0}", e.StackTrace).AppendLine();
            }
            else
            {
                // Covers a null exception so the entry still has a body.
                logText.AppendLine("No more information available");
            }

            EventLog.WriteEntry("TorleTec SafeQ Mobile Print Server", logText.ToString(), level);
        }

        private static void LogToMPSLog(Exception e)
        {
            try
            {
                // The catch below keeps a logging failure from throwing inside the
                // unhandled-exception handler.
                LogManager.GetCurrentClassLogger().Error(e, "Unhandled exception encountered.");
            }
            catch
            {
                // Not possible to log
            }
        }
    }
}
