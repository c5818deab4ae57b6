/*
 * Runs the whole service inside a Windsor container and checks what comes out of it.
 * RunningService writes local settings and a conversion config into a working folder, starts a
 * StandIn server and an SMTP listener, and registers configuration with a test map ahead of the
 * server's. It then connects and installs the service components with a deferred start. Start
 * completes the service's startup by hand, through reflection. Tests then drop documents and their
 * .ymm metadata into the hotfolder and poll the jobs folder, spool, failed folder, log and mails
 * until the expected state appears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Castle.Facilities.Startable;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Castle.Windsor.Installer;
using Configuration;
using Contracts;
using Converters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RemoteProxies;
using ServerStandIn;
using Topshelf;
using Xunit;
using Service = MobilePrint.MobilePrint;

namespace MobilePrint.Tests
{
    /// <summary>
    /// The service joined as MobilePrintService joins it once connected (configuration, RemoteProxies'
    /// installer, connect, load the server settings, then MobilePrint's installers with the
    /// StartableFacility), with the server stand-in and an SMTP listener. The server settings come
    /// from the test's own map, which gives the licence answer; MobilePrint's start stops at the
    /// Aspose licence, so it is entered after its Initialize.
    /// </summary>
    internal sealed class RunningService : IDisposable
    {
        public readonly WorkingFolder Folder = new WorkingFolder();
        public readonly LogCapture Log = new LogCapture();
        public readonly SmtpListener Smtp = new SmtpListener();
        public readonly WindsorContainer Container = new WindsorContainer();
        public readonly UnhandledExceptionTracker Tracker = new UnhandledExceptionTracker();
        public readonly StandIn Server;
        /// <summary>
        /// Set only by a test that brings the server back after stopping Server; Dispose disposes
        /// it only when it is set.
        /// </summary>
        public StandIn RestartedServer;
        /// <summary>
        /// Absolute paths fixed in the constructor. Spool and Failed come from MpsConfiguration, so
        /// they follow the settings written to the folder, where failedFiles names the folder
        /// Failed.
        /// </summary>
        public readonly string Hotfolder, Spool, Failed;

        /// <summary>
        /// Returns a new copy of Map on each call, so a caller that changes the returned dictionary
        /// does not change later answers.
        /// </summary>
        private class SettingsProvider : IConfigurationProvider
        {
            public Dictionary<string, string> Map;
            public Dictionary<string, string> GetConfiguration() => new Dictionary<string, string>(Map);
        }

        /// <summary>
        /// Every HostControl call here does nothing, so requests to stop or restart the host have
        /// no effect during a test; errors are read from Tracker instead.
        /// </summary>
        private class Host : HostControl
        {
            public void RequestAdditionalTime(TimeSpan timeRemaining) { }
            public void Stop() { }
            public void Restart() { }
        }

        /// <param name="serverSettings">Changes to the server's map; a null value removes the key.</param>
        public RunningService(bool hotfolder, params (string key, string value)[] serverSettings)
        {
            Server = Net.StartStandIn(Folder.File("jobs"), null, ("jan", "jan@example.com"));
            // CreateDirectory returns a DirectoryInfo, and its FullName is the absolute path
            // written into the folder source below.
            Hotfolder = Directory.CreateDirectory(Path.Combine(Folder.Path, "Hotfolder")).FullName;
            // Points the communicator and the http spooler at the StandIn's ports. The
            // folderSources element is added only when hotfolder is true, with a downloadInterval
            // of 200.
            Folder.WriteServiceSettings("version=\"6\" connectionRecoveryInterval=\"300\"",
                $"<communicator controllerPort=\"{Server.Data.ControllerPort}\" connectionLostTimeout=\"1000\" />" +
                $"<http port=\"{Server.Data.SpoolerHttpPort}\" secure=\"false\" /><failedFiles folder=\"Failed\" />" +
                (hotfolder ? $"<folderSources><add host=\"localhost\" path=\"{Hotfolder}\" downloadInterval=\"200\" /></folderSources>" : ""),
                "127.0.0.1");
            // Only .txt has a conversion rule. .xyz documents in the group test end in Failed, and
            // a dropped PDF reaches the jobs folder with its text unchanged.
            Folder.File("conf/conversion.config", "<conversionConfig><for extensions=\".txt\" convert-by=\"textFile\" /><options /></conversionConfig>");

            // Server settings for an enabled MPS with prefix MPS, which gives job titles such as
            // "MPS: notes.txt". Mail goes to the local SMTP listener without encryption. Each mail
            // part gets a fixed marker text so that bodies can be matched.
            var map = new Dictionary<string, string>
            {
                ["enableMobilePrintServer"] = "true", ["mpsIgnoreBody"] = "false", ["mpsCheckTimeout"] = "1000", ["mpsJobPrefix"] = "MPS", ["mpsDefaultEncoding"] = "UTF-8",
                ["mailserver"] = "127.0.0.1", ["mailSmtpPort"] = Smtp.Port.ToString(), ["mailSmtpEncryption"] = "NONE",
                ["mailfrom"] = "mps@example.com", ["adminEmail"] = "admin@example.com", ["send-email-after-startup"] = "false",
                ["mpsMailUserSuccess"] = "true", ["mpsMailUserFailure"] = "true", ["mpsAdminMailSubject"] = "STARTING",
                ["mpsMailHeader"] = "HEADER #MOBILEWEBINTERFACE#", ["mpsMailFooter"] = "FOOTER", ["mpsMailSendOk"] = "SEND-OK",
                ["mpsJoblistHeader"] = "LIST-HEADER", ["mpsJoblistFooter"] = "LIST-FOOTER", ["mpsJobSuccess"] = "JOB-OK",
                ["mpsJobProcessingFailed"] = "JOB-PROCESSING-FAILED", ["mpsJobSendFailed"] = "JOB-SEND-FAILED",
                ["mpsJobConversionFailed"] = "JOB-CONVERSION-FAILED", ["mpsNotifyFinishOptionForced"] = "FORCED",
                ["mpsFinishOptionBw"] = "BW", ["mpsFinishOptionDuplex"] = "DUPLEX", ["mpsMailAuthenticationFailed"] = "AUTH-FAILED",
                ["mpsMailDuplicateAddress"] = "DUPLICATE", ["mpsMailSendFailed"] = "MAIL-SEND-FAILED",
            };
            // Example: ("enableAnonymousMobilePrint", "True") adds a key that the defaults do not
            // set, because bool.ToString gives "True" or "False".
            foreach (var (key, value) in serverSettings)
            {
                if (value == null) map.Remove(key); else map[key] = value;
            }

            // MobilePrintService.Start and InstallConfiguration, with the test's provider in front of the ControllerProxy's.
            var mps = new MpsConfiguration("MobilePrint.exe.config", "conf/controllerIPs.config");
            // In a fresh working folder the spool directory may not exist yet; it has to exist
            // before Names lists its files.
            Directory.CreateDirectory(mps.SpoolPath);
            Spool = mps.SpoolPath;
            Failed = mps.FailedFiles.Path;
            // The tracking host control records errors in Tracker, and Start reads
            // Tracker.IsErrorSet to confirm that the licence failure was reported.
            Container.Register(Component.For<IHostControlWithErrorTracking>().Instance(new HostControlWithErrorTracking(new Host(), Tracker)));
            Container.Register(Component.For<MpsConfiguration>().Instance(mps));
            // IsDefault makes this registration win over any IConfigurationProvider that the
            // RemoteProxies installer registers afterwards.
            Container.Register(Component.For<IConfigurationProvider>().Instance(new SettingsProvider { Map = map }).IsDefault());
            Container.Register(Component.For<SafeQConfiguration>());
            Container.Register(Component.For<IConfiguration>().ImplementedBy<Configuration.Configuration>());
            // Runs every installer in the assembly that holds IPrintServer; the authenticator and
            // configuration resolved below come from there.
            Container.Install(FromAssembly.Containing<IPrintServer>());

            // StartWhenConnected.
            Assert.True(Container.Resolve<IAuthenticator>().Connect());
            var configuration = Container.Resolve<IConfiguration>();
            // Initialize returns a task; waiting at most 10 seconds makes a stuck initialization
            // fail the test instead of hanging it.
            Assert.True(configuration.Initialize().Wait(10000));
            // Applies the configured TLS versions to the whole process before any HTTP upload to
            // the spooler.
            ServicePointManager.SecurityProtocol = SecurityProtocolsHelper.Parse(configuration.SecurityProtocols);
            // DeferredStart holds back startable components until the Install call below has
            // finished, so they start with all their dependencies registered.
            Container.AddFacility<StartableFacility>(f => f.DeferredStart());
            Container.Install(FromAssembly.Containing<MobilePrintService>());
        }

        /// <summary>MobilePrint after its Initialize: converter and sources initialized, then StartMobilePrint.</summary>
        public void Start()
        {
            // Fails at once if the service got past the licence check, because the steps below
            // assume its own start stopped there.
            Assert.True(Log.Contains("Aspose license could not be activated") && Tracker.IsErrorSet);
            var mobilePrint = Container.Resolve<Service>();
            // The converter must accept the conversion config written in the constructor; a false
            // result fails the test.
            Assert.True(Container.Resolve<IDocumentConverter>().Initialize(Container.Resolve<IConversionConfiguration>()));
            Container.Resolve<IDocumentSource>().Initialize();
            // StartMobilePrint is non-public. If it were renamed, GetMethod would return null and
            // the call would throw a NullReferenceException.
            typeof(Service).GetMethod("StartMobilePrint", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(mobilePrint, null);
        }

        /// <summary>Writes the document, then its metadata, into the hotfolder.</summary>
        public void Drop(string name, string content, string user, Guid? group = null, int inGroup = 1)
        {
            File.WriteAllText(Path.Combine(Hotfolder, name), content);
            var metadata = new Metadata { FileName = name, User = user, Email = user + "@example.com", GroupId = group ?? Guid.NewGuid(), NumberOfDocumentsInGroup = inGroup };
            // Metadata is named after the document's base name, so report.pdf gets report.ymm. Two
            // documents with the same base name would write the same metadata file.
            File.WriteAllText(Path.Combine(Hotfolder, Path.GetFileNameWithoutExtension(name) + ".ymm"), JsonConvert.SerializeObject(metadata));
        }

        /// <summary>
        /// Counts stored jobs by their .json job infos, ignoring the document files stored beside
        /// them.
        /// </summary>
        public int JobCount() => Directory.GetFiles(Server.JobsFolder, "*.json").Length;

        /// <summary>Job infos the spooler stored.</summary>
        public List<JObject> Jobs() => Directory.GetFiles(Server.JobsFolder, "*.json").Select(f => JObject.Parse(File.ReadAllText(f))).ToList();

        /// <summary>
        /// File names only, sorted so that tests can compare them with a fixed array.
        /// </summary>
        public static string[] Names(string folder) => Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray();

        public void Dispose()
        {
            // The container goes first, so the service stops before the servers, listener and log
            // it uses are disposed; the folder goes last because the others may hold files in it.
            Container.Dispose();
            RestartedServer?.Dispose();
            Server.Dispose();
            Smtp.Dispose();
            Log.Dispose();
            Folder.Dispose();
        }
    }

    /// <summary>MobilePrint end to end: hotfolder, authentication, conversion, printing to the spooler, finishing.</summary>
    public class PipelineTests
    {
        /// <summary>
        /// Two documents for jan, a PDF and a text file. Both must end as jobs titled with the MPS
        /// prefix, the text converted into content that starts with %PDF, and nothing may be left
        /// in the spool, hotfolder or failed folder.
        /// </summary>
        [Fact]
        public void HotfolderDocumentsOfAKnownUserArePrintedToTheSpoolerAndFinished()
        {
            using (var service = new RunningService(true))
            {
                service.Start();
                service.Drop("report.pdf", "%PDF-1.4 report", "jan");
                service.Drop("notes.txt", "some notes", "jan");

                // Both conditions are checked together, because the jobs may be stored before the
                // spool copies are removed.
                Assert.True(Net.WaitUntil(() => service.JobCount() == 2 && RunningService.Names(service.Spool).Length == 0));
                var jobs = service.Jobs();
                // Sorted because the order of the job files is not fixed.
                Assert.Equal(new[] { "MPS: notes.txt", "MPS: report.pdf" }, jobs.Select(j => (string)j["Title"]).OrderBy(t => t));
                Assert.All(jobs, j => Assert.Equal("jan", (string)j["UserName"]));
                var pdfs = Directory.GetFiles(service.Server.JobsFolder, "*.pdf").Select(File.ReadAllText).ToList();
                Assert.Contains("%PDF-1.4 report", pdfs);
                // The converted text file: a PDF whose content differs from the dropped one.
                Assert.Contains(pdfs, p => p.StartsWith("%PDF") && p != "%PDF-1.4 report");
                Assert.Empty(RunningService.Names(service.Hotfolder));
                Assert.Empty(RunningService.Names(service.Failed));
            }
        }

        /// <summary>
        /// Without anonymous printing, guest's document ends in Failed and no job is stored. With
        /// it, one job is stored for guest and Failed stays empty.
        /// </summary>
        [Theory]
        [InlineData(false, new string[0], new[] { "guest.txt" })]
        [InlineData(true, new[] { "guest" }, new string[0])]
        public void DocumentOfAnUnknownUserIsPrintedOnlyForAnonymousJobs(bool anonymous, string[] printedFor, string[] failedFiles)
        {
            using (var service = new RunningService(true, ("enableAnonymousMobilePrint", anonymous.ToString())))
            {
                service.Start();
                service.Drop("guest.txt", "a guest's notes", "guest");

                // The test waits on the document's "finished" log line rather than on a job count,
                // since in the refused case no job ever appears.
                Assert.True(Net.WaitUntil(() => service.Log.Lines.Any(l => l.StartsWith("INFO Document [guest.") && l.Contains("] finished."))));
                Assert.Equal(printedFor, service.Jobs().Select(j => (string)j["UserName"]));
                Assert.Equal(failedFiles, RunningService.Names(service.Failed));
                Assert.Empty(RunningService.Names(service.Spool));
            }
        }

        /// <summary>
        /// Three unconvertible .xyz parts of one group. The first two end in Failed with no mail.
        /// Only when the third is finished does one mail to jan go out, naming all three. The user
        /// check on the server is made once for the whole group.
        /// </summary>
        [Fact]
        public void GroupAsksTheServerOnceAndIsMailedOnceWhenItsLastDocumentIsFinished()
        {
            using (var service = new RunningService(true))
            {
                var asked = 0;
                // RequestHandled may run on another thread, hence the Interlocked increment.
                service.Server.RequestHandled += line => { if (line.Contains("UserService.checkUserExists")) Interlocked.Increment(ref asked); };
                service.Start();
                var group = Guid.NewGuid();
                service.Drop("part1.xyz", "1", "jan", group, 3);
                service.Drop("part2.xyz", "2", "jan", group, 3);

                // Waiting for both failures before dropping the third part shows that no mail is
                // sent for an unfinished group.
                Assert.True(Net.WaitUntil(() => RunningService.Names(service.Failed).Length == 2));
                Assert.Empty(service.Smtp.Messages);
                service.Drop("part3.xyz", "3", "jan", group, 3);

                Assert.True(Net.WaitUntil(() => service.Smtp.Messages.Count == 1));
                var mail = service.Smtp.Messages.Single();
                Assert.Equal("jan@example.com", mail.To.ToString());
                Assert.All(new[] { "part1.xyz", "part2.xyz", "part3.xyz" }, name => Assert.Contains(name, mail.HtmlBody));
                Assert.Equal(new[] { "part1.xyz", "part2.xyz", "part3.xyz" }, RunningService.Names(service.Failed));
                Assert.Equal(1, asked);
                // No job is stored, since none of the parts could be converted.
                Assert.Equal(0, service.JobCount());
            }
        }

        [Fact]
        public void SourcesStopWhileTheServerIsAwayAndStartAgainWhenItIsBack()
        {
            using (var service = new RunningService(true))
            {
                service.Start();
                // With the server stopped first, the document arrives while the connection is
                // lost.
                service.Server.Stop();
                service.Drop("late.pdf", "%PDF-1.4 late", "jan");

                Assert.True(Net.WaitUntil(() => service.Log.Contains("Connection to SafeQ was lost") && service.Log.Contains("Checking for new jobs stopped.")));
                Assert.Equal(0, service.JobCount());
                // The new StandIn shares the stopped server's Data (ports and jobs folder), so the
                // service can reconnect to it and JobCount sees the job it stores.
                service.RestartedServer = new StandIn(service.Server.Data);
                service.RestartedServer.Start();

                // A longer limit than elsewhere, because the connection has to be restored and the
                // sources started again before the job goes out.
                Assert.True(Net.WaitUntil(() => service.JobCount() == 1, 30000));
                Assert.True(service.Log.Contains("Connection to SafeQ was restored"));
                // Exactly two start lines: the first start and the restart after the connection
                // came back.
                Assert.Equal(2, service.Log.Lines.Count(l => l.Contains("Checking for new jobs with interval")));
            }
        }
    }
}
