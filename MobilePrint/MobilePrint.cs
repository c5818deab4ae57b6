/*
 * Runs the printing pipeline as a startable component. Start activates the license and the
 * converter, then subscribes to the document source. Each document is authenticated, converted to
 * PDF, printed and handed to the finisher. Documents in a multi-document group share one
 * authentication result through a cache keyed by group id. When authentication or printing reports
 * a connection failure, the source is stopped, the handling thread blocks until a periodic check
 * sees the connection back, and the same call is then retried. A 30-second timer logs that the
 * service is alive, and Dispose releases the authenticator, timer, source and converter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Linq;
using System.Threading;
using Castle.Core;
using Configuration;
using Contracts;
using Converters;
using NLog;
using RemoteProxies;

namespace MobilePrint
{
  public class MobilePrint : IStartable, IDisposable
  {
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    private readonly IHostControlWithErrorTracking hostControl;

    private IDocumentConverter documentConverter;

    private readonly IConversionConfiguration conversionConfiguration;

    private IDocumentSource source;

    private readonly IDocumentFinisher finisher;

    private readonly IConfiguration configuration;

    private IAuthenticator authenticator;

    private readonly IPrintServer printServer;

    private readonly IAsposeLicense asposeLicense;
    private readonly IMailSender mailSender;
    /// <summary>
    /// Holds the cached authentication of each multi-document group, keyed by group id. An entry is
    /// removed once its count reaches the group size. It is read and changed without locking, from
    /// the document handler.
    /// </summary>
    private readonly Dictionary<Guid, AuthenticatedJob> authenticatedJobs = new Dictionary<Guid, AuthenticatedJob>();
    private Timer timer;

    public MobilePrint(IHostControlWithErrorTracking hostControl,
      IDocumentConverter documentConverter,
      IConversionConfiguration conversionConfiguration,
      IDocumentSource source,
      IDocumentFinisher finisher,
      IConfiguration configuration,
      IAuthenticator authenticator,
      IPrintServer printServer,
      IAsposeLicense asposeLicense,
      IMailSender mailSender)
    {
      this.mailSender = mailSender;
      this.hostControl = hostControl;
      this.documentConverter = documentConverter;
      this.conversionConfiguration = conversionConfiguration;
      this.source = source;
      this.finisher = finisher;
      this.configuration = configuration;
      this.authenticator = authenticator;
      this.printServer = printServer;
      this.asposeLicense = asposeLicense;

      logger.Debug("Initializing finisher.");
      // The finisher is initialized at construction, so this happens whether or not Start later
      // succeeds.
      this.finisher.Initialize();
    }

    public void Start()
    {
      // A failed initialization stops the host with the error flag set instead of throwing.
      if (Initialize())
        StartMobilePrint();
      else
        hostControl.StopWithError();
    }

    private bool Initialize()
    {
      var errorMessage = "";
      // The checks run in order, and the converter is initialized only after the license has
      // activated. Only these two can fail startup; the value returned by source.Initialize does
      // not change the result.
      if (!asposeLicense.Activate())
        errorMessage = "The service could not be started Aspose license could not be activated.";
      else if (!documentConverter.Initialize(conversionConfiguration))
        errorMessage = "The service could not be started because no document converter could be successfully initialized.";

      if (string.IsNullOrEmpty(errorMessage))
      {
        source.Initialize();
        return true;
      }

      logger.Error(errorMessage);
      return false;
    }

    private void StartMobilePrint()
    {
      logger.Info("The Mobile Print feature is licensed and enabled in TorleTec SafeQ, at least one document source and converter is initialized, service can run.");

      // The startup mail is sent on a pool thread, so startup does not wait for it.
      ThreadPool.QueueUserWorkItem(_ => mailSender.SendStartupNotification());

      // The handlers are attached before the source is started, so they are in place when it
      // begins producing documents.
      source.Documents.Subscribe(ProcessDocument, ProcessDocumentError);
      source.Start();
      // The startup time is passed as the timer state. The first tick comes after 30 s and then
      // repeats every 30 s.
      timer = new Timer(PutImAliveMessage, DateTime.Now, 30000, 30000);
    }

    private void ProcessDocument(DocumentToPrint document)
    {
      // Sets the authentication result and user on the document, and may block while a lost
      // connection is recovered.
      Authenticate(document);

      string filename = Path.GetFileName(document.FullFileName);
      if (document.AuthenticationResult == AuthenticationResult.Accepted)
      {
        // ConvertToPdf returns the document to continue with, and it replaces the local reference.
        document = documentConverter.ConvertToPdf(document);
        if (document.ConversionResult == ConversionResult.Success)
          Print(document);
        else
          logger.Debug($"Not converted document [{filename}] will not be printed. Conversion status [{document.ConversionResult}:{document.LastErrorMessage}].");
      }
      else
        logger.Info($"Unauthenticated document [{filename}] will not be printed.");

      try
      {
        // The finisher runs for every document, whether it was rejected, left unconverted or
        // printed. Its exceptions are logged here so they do not propagate out of the document
        // handler.
        finisher.Finish(document);
      }
      catch (Exception e)
      {
        logger.Error(e, $"Error while finishing document [{filename}].");
      }

      CheckMemory();
    }

    private static void ProcessDocumentError(Exception e)
    {
      logger.Error(e, "There was fatal error in the document sequence, the service has to be stopped.");
      // Rethrowing from the error callback propagates the failure out of the stream's error path.
      throw e;
    }

    private void Authenticate(DocumentToPrint document)
    {
      logger.Info($"Trying to authenticate document [{document.FullFileName}] for user [{document.Username}].");

      // Only groups of more than one document use the cache. Example with a group of 3: the first
      // document authenticates and stores Count 1; the second and third reuse its result and user
      // name and raise Count to 2 and 3; at 3 the entry is removed.
      if (document.Metadata.NumberOfDocumentsInGroup > 1 && authenticatedJobs.ContainsKey(document.Metadata.GroupId))
      {
        AuthenticatedJob cachedAuthentication = authenticatedJobs[document.Metadata.GroupId];
        document.AuthenticationResult = cachedAuthentication.AuthenticationResult;
        document.Username = cachedAuthentication.UserName;

        authenticatedJobs[document.Metadata.GroupId].Increment();

        LogAuthenticationResult(document, true);
      }
      else
      {
        document.AuthenticationResult = AuthenticateUser(document);

        // A single document is never cached, and the removal check below does not apply to it.
        if (document.Metadata.NumberOfDocumentsInGroup > 1)
          authenticatedJobs.Add(document.Metadata.GroupId, new AuthenticatedJob(document.Username, document.AuthenticationResult));

        LogAuthenticationResult(document, false);
      }

      if (document.Metadata.NumberOfDocumentsInGroup > 1 && authenticatedJobs[document.Metadata.GroupId].Count == document.Metadata.NumberOfDocumentsInGroup)
        authenticatedJobs.Remove(document.Metadata.GroupId);
    }

    private class AuthenticatedJob
    {
      public readonly string UserName;

      public readonly AuthenticationResult AuthenticationResult;

      /// <summary>
      /// Count starts at 1 because the document that creates the entry is counted too.
      /// </summary>
      public int Count { get; private set; } = 1;

      public AuthenticatedJob(string userName, AuthenticationResult authenticationResult)
      {
        UserName = userName;
        AuthenticationResult = authenticationResult;
      }

      public void Increment()
      {
        Count++;
      }
    }

    private static void LogAuthenticationResult(DocumentToPrint document, bool fromCache)
    {
      if (document.AuthenticationResult == AuthenticationResult.Accepted)
        logger.Info($"Authentication of document [{document.FullFileName}] was successful for user [{document.Username}]{(fromCache ? " (from cache)" : "")}.");
      else
        logger.Error($"Authentication of document [{document.FullFileName}] was not successful for user [{document.Username}]. AuthenticationResult result: [{document.AuthenticationResult}]{(fromCache ? " (from cache)" : "")}.");

    }

    private AuthenticationResult AuthenticateUser(DocumentToPrint document)
    {
      var result = authenticator.Authenticate(document);
      // There is no retry limit. Each connection failure stops the sources and waits for recovery,
      // then the same document is tried again.
      while (result == AuthenticationResult.ConnectionFailure)
      {
        StopSourceAndWaitForConnection();
        result = authenticator.Authenticate(document);
      }

      // With anonymous jobs enabled every document is accepted, but only after the authenticator
      // has answered without a connection failure.
      return configuration.Job.EnableAnonymous ? AuthenticationResult.Accepted : result;
    }

    private void StopSourceAndWaitForConnection()
    {
      logger.Warn($"Connection to SafeQ was lost, an attempt to restore it will be made every [{configuration.ConnectionRecoveryInterval.TotalSeconds}] seconds. Stopping document sources.");

      // The sources are stopped for the outage and restarted after it. This runs on the thread
      // that is handling the current document.
      source.Stop();
      WaitForConnectionRecovery();

      logger.Info("Connection to SafeQ was restored. Starting document sources.");
      source.Start();
    }

    private void WaitForConnectionRecovery()
    {
      var manualResetEvent = new ManualResetEvent(false);
      // The timer first fires after one interval and then repeats at that interval. Disposing it
      // after WaitOne stops further checks.
      using (new Timer(ConnectionRecovery, manualResetEvent, configuration.ConnectionRecoveryInterval, configuration.ConnectionRecoveryInterval))
      {
        manualResetEvent.WaitOne();
      }
    }

    private void ConnectionRecovery(object state)
    {
      // Recovery requires the authenticator to be connected. When the print server is a separate
      // object it must be connected as well; when both roles are the same object, one check
      // suffices.
      bool connected = authenticator.IsConnected && (ReferenceEquals(printServer, authenticator) || printServer.IsConnected);
      if (!connected)
        return;

      var manualResetEvent = (ManualResetEvent)state;
      manualResetEvent.Set();
    }

    private void Print(DocumentToPrint document)
    {
      logger.Debug($"Trying to print document [{Path.GetFileName(document.FullFileName)}].");
      bool printed = PrintDocument(document) == PrintResult.Success;
      // Only Success counts as printed; any other result is recorded as false.
      document.PrintResult = printed;
      if (printed)
        logger.Info($"Document [{Path.GetFileName(document.FullFileName)}] print succeeded.");
      else
        logger.Error($"Document [{Path.GetFileName(document.FullFileName)}] print failed.");
    }

    private PrintResult PrintDocument(DocumentToPrint document)
    {
      var result = printServer.Print(document);
      // As with authentication, a connection failure is retried on the same document after waiting
      // for recovery.
      while (result == PrintResult.ConnectionFailure)
      {
        StopSourceAndWaitForConnection();
        result = printServer.Print(document);
      }

      return result;
    }

    private void CheckMemory()
    {
      // This is the managed heap size in MiB, read without forcing a collection. Above 1024 MiB a
      // full collection is forced. Example: 1,200,000,000 bytes / 1,048,576 = 1144 MiB, which
      // triggers one.
      long usedMemory = GC.GetTotalMemory(false) / (1024 * 1024);
      if (usedMemory > 1024)
        GC.Collect();
    }

    /// <summary>
    /// Stop does nothing; releasing resources happens in Dispose.
    /// </summary>
    public void Stop()
    {
    }

    private void PutImAliveMessage(object state)
    {
      var startupTime = (DateTime)state;
      logger.Info($"The service is still working. Time since startup [{DateTime.Now - startupTime}].");
    }

    #region IDispose

    public void Dispose()
    {
      // Each member is nulled after it is released, so a second Dispose call does nothing.
      authenticator?.Disconnect();
      authenticator = null;

      timer?.Dispose();
      timer = null;

      source?.Dispose();
      source = null;

      documentConverter?.Dispose();
      documentConverter = null;
    }

    #endregion
  }
}
