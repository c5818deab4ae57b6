/*
 * Tests the remote proxies and the configuration layer without the service around them. Wiring
 * builds a container from the local settings in a WorkingFolder and gives SafeQConfiguration a
 * test map. The ServerSide helpers start StandIn servers, write version-6 settings, build
 * documents and read back the jobs a StandIn stored. Separate classes cover version-6
 * authentication and configuration, spooler uploads with compression and failover, the version-5
 * line-protocol and REST proxies, and how local and server values combine. Each test writes its
 * settings before creating Wiring, whose constructor builds MpsConfiguration from those files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Castle.Windsor.Installer;
using Configuration;
using Contracts;
using Newtonsoft.Json.Linq;
using RemoteProxies;
using ServerStandIn;
using Xunit;

namespace MobilePrint.Tests
{
    /// <summary>
    /// The container as MobilePrintService fills it (local settings from the working folder,
    /// SafeQConfiguration, the Configuration facade, RemoteProxiesInstaller), entered behind the
    /// licence check: SafeQConfiguration gets the test's own map instead of the server's.
    /// </summary>
    internal sealed class Wiring : IDisposable
    {
        /// <summary>
        /// Returns the shared Map itself, not a copy, so a change made to the result changes the
        /// map.
        /// </summary>
        private class MapProvider : IConfigurationProvider
        {
            public Dictionary<string, string> Map;
            public Dictionary<string, string> GetConfiguration() => Map;
        }

        public readonly WindsorContainer Container = new WindsorContainer();

        /// <summary>
        /// serverValues holds key and value pairs in turn and must have an even count; with an odd
        /// count the last key reads past the end and throws IndexOutOfRangeException. Example:
        /// ("mpsFinishingBW", "true") sets that key over the defaults.
        /// </summary>
        public Wiring(params string[] serverValues)
        {
            // Defaults: MPS enabled, mail body ignored, check timeout 300, prefix MPS. Tests
            // override single keys through serverValues.
            var map = new Dictionary<string, string>
            {
                ["enableMobilePrintServer"] = "true", ["mpsIgnoreBody"] = "true", ["mpsCheckTimeout"] = "300",
                ["mpsJobPrefix"] = "MPS", ["mpsDefaultEncoding"] = "utf-8"
            };
            for (var i = 0; i < serverValues.Length; i += 2)
                map[serverValues[i]] = serverValues[i + 1];

            Container.Register(Component.For<MpsConfiguration>().Instance(new MpsConfiguration("MobilePrint.exe.config", "conf/controllerIPs.config")));
            // DependsOn gives this provider to SafeQConfiguration alone. Any other component that
            // resolves IConfigurationProvider still gets the registration from the installer
            // below, which is the provider the controller and REST tests read.
            Container.Register(Component.For<SafeQConfiguration>().DependsOn(Dependency.OnValue<IConfigurationProvider>(new MapProvider { Map = map })));
            Container.Register(Component.For<IConfiguration>().ImplementedBy<Configuration.Configuration>());
            Container.Install(FromAssembly.Containing<IPrintServer>());
        }

        public T Get<T>() => Container.Resolve<T>();

        public void Dispose()
        {
            // Disconnect is called only for settings above version 5; the version-5 tests never
            // call Connect and find the authenticator already connected.
            if (Get<MpsConfiguration>().Version > 5)
                Get<IAuthenticator>().Disconnect();
            Container.Dispose();
        }
    }

    internal static class ServerSide
    {
        public static readonly (string, string)[] Users =
            { ("alice", "alice@example.com"), ("carol", "desk@example.com"), ("dave", "desk@example.com") };

        /// <summary>
        /// The prefix SRV tells server values apart from the Wiring default MPS when tests read the
        /// map back.
        /// </summary>
        public static Dictionary<string, string> ServerMap() =>
            new Dictionary<string, string> { ["enableMobilePrintServer"] = "true", ["mpsJobPrefix"] = "SRV" };

        /// <summary>Version-6 settings: the controller port, the http element's attributes, more inner XML, the hosts file.</summary>
        public static void WriteVersion6(this WorkingFolder folder, int controllerPort, string http = "", string more = "", params string[] hosts) =>
            folder.WriteServiceSettings("version=\"6\"", $"<communicator controllerPort=\"{controllerPort}\" connectionLostTimeout=\"1000\" /><http {http} />{more}",
                hosts.Length == 0 ? new[] { "127.0.0.1" } : hosts);

        public static StandIn Start(string address, string jobs, int controllerPort = 0, int spoolerPort = 0)
        {
            var standIn = new StandIn(new StandInData
            {
                Address = address, ControllerPort = controllerPort, SpoolerHttpPort = spoolerPort, JobsFolder = jobs,
                Configuration = ServerMap(), Users = Users.Select(u => new StandInData.User { Login = u.Item1, Email = u.Item2 }).ToList()
            });
            standIn.Start();
            return standIn;
        }

        /// <summary>
        /// Every document is named report.pdf in its metadata, which gives the title "MPS:
        /// report.pdf". path stays null for tests that only authenticate.
        /// </summary>
        public static DocumentToPrint Document(string user, string path = null, DocumentSourceType source = DocumentSourceType.Folder, bool? duplex = null) =>
            new DocumentToPrint(user, path, new Metadata { FileName = "report.pdf", Duplex = duplex }, source: source);

        /// <summary>
        /// 23 bytes of header text plus 5000 x, 5023 bytes in all. That is well above the 100 bytes
        /// UnreadableRest hands out before failing, so a read error falls mid-upload.
        /// </summary>
        public static string Pdf(this WorkingFolder folder) => folder.File("spool/doc.pdf", "%PDF-1.4 test document " + new string('x', 5000));

        /// <summary>The jobs the stand-in stored: job info and the document's bytes.</summary>
        public static List<(JObject info, byte[] data)> Jobs(string folder) =>
            !Directory.Exists(folder) ? new List<(JObject, byte[])>() :
            Directory.GetFiles(folder, "*.json").Select(f => (JObject.Parse(File.ReadAllText(f)), File.ReadAllBytes(Path.ChangeExtension(f, ".pdf")))).ToList();
    }

    /// <summary>Version 6: ControllerProxy over Ymq to the Controller.</summary>
    public class ControllerTests
    {
        [Theory]
        [InlineData(DocumentSourceType.Folder, "alice", AuthenticationResult.Accepted, "alice")]
        [InlineData(DocumentSourceType.Folder, "nobody", AuthenticationResult.Refused, "nobody")]
        [InlineData(DocumentSourceType.Email, "alice@example.com", AuthenticationResult.Accepted, "alice")]
        [InlineData(DocumentSourceType.Email, "nobody@example.com", AuthenticationResult.Refused, "nobody@example.com")]
        [InlineData(DocumentSourceType.Email, "desk@example.com", AuthenticationResult.DuplicateUser, "desk@example.com")]
        public void AuthenticatesByLoginOrByEmailAndTakesOverTheLoginFound(DocumentSourceType source, string user, AuthenticationResult expected, string userAfter)
        {
            using (var folder = new WorkingFolder())
            using (var standIn = Net.StartStandIn(folder.File("jobs"), ServerSide.ServerMap(), ServerSide.Users))
            {
                folder.WriteVersion6(standIn.Data.ControllerPort);
                using (var wiring = new Wiring())
                {
                    var authenticator = wiring.Get<IAuthenticator>();
                    Assert.True(authenticator.Connect());
                    var document = ServerSide.Document(user, source: source);

                    Assert.Equal(expected, authenticator.Authenticate(document));
                    Assert.Equal(userAfter, document.Username);
                }
            }
        }

        /// <summary>
        /// The StandIn is stopped after Connect, so the lookup finds no controller; both source
        /// types then give ConnectionFailure rather than Refused.
        /// </summary>
        [Theory]
        [InlineData(DocumentSourceType.Folder)]
        [InlineData(DocumentSourceType.Email)]
        public void AuthenticationGivesConnectionFailureWhenControllerIsGone(DocumentSourceType source)
        {
            using (var folder = new WorkingFolder())
            using (var standIn = Net.StartStandIn(folder.File("jobs"), ServerSide.ServerMap(), ServerSide.Users))
            {
                folder.WriteVersion6(standIn.Data.ControllerPort);
                using (var wiring = new Wiring())
                {
                    var authenticator = wiring.Get<IAuthenticator>();
                    Assert.True(authenticator.Connect());
                    standIn.Stop();

                    Assert.Equal(AuthenticationResult.ConnectionFailure, authenticator.Authenticate(ServerSide.Document("alice@example.com", source: source)));
                }
            }
        }

        /// <summary>
        /// Connect stores the controller's roaming list in the hosts file as a JSON array. The
        /// configuration map keeps the server's prefix but reports MPS disabled. Once the server
        /// has no configuration, GetConfiguration gives null.
        /// </summary>
        [Fact]
        public void ConnectSavesNearRoamingHostsAndConfigurationMapComesRefusedOrNullWithoutConfiguration()
        {
            using (var folder = new WorkingFolder())
            using (var log = new LogCapture())
            using (var standIn = Net.StartStandIn(folder.File("jobs"), ServerSide.ServerMap()))
            {
                // Set before Wiring connects, so the list is part of what the controller hands
                // over on Connect.
                standIn.Data.RoamingControllers = new List<string> { "127.0.0.1", "127.0.0.5" };
                folder.WriteVersion6(standIn.Data.ControllerPort);
                using (var wiring = new Wiring())
                {
                    var controller = wiring.Get<IConfigurationProvider>();
                    Assert.True(wiring.Get<IAuthenticator>().Connect());
                    // The current endpoint stays on the host named in the settings file, although
                    // the roaming list has a second host.
                    Assert.Equal("127.0.0.1", wiring.Get<IAuthenticator>().CurrentEndpoint.Host);
                    var hostsFile = Path.Combine(folder.Path, "conf/controllerIPs.config");
                    // The file may be written after Connect returns, hence the wait; on failure
                    // the message shows the file's content.
                    Assert.True(Net.WaitUntil(() => File.ReadAllText(hostsFile) == "[\"127.0.0.1\",\"127.0.0.5\"]"), File.ReadAllText(hostsFile));

                    var map = controller.GetConfiguration();
                    Assert.Equal("SRV", map["mpsJobPrefix"]);
                    Assert.Equal("false", map["enableMobilePrintServer"]); // the licence refusal
                    // A SafeQConfiguration built straight from the same provider sees the disabled
                    // flag, and the log line below confirms it was reported.
                    Assert.False(new SafeQConfiguration(controller).IsEnabled);
                    Assert.True(log.Contains("Mobile Print Server is not licensed or enabled"));

                    standIn.Data.Configuration = null; // the Controller answers "No configuration for MPS found"
                    Assert.Null(controller.GetConfiguration());
                }
            }
        }
    }

    /// <summary>Version 6: SpoolerProxy sending jobs over HTTP to the spooler of the Controller's host.</summary>
    public class SpoolerTests
    {
        /// <summary>
        /// The rows trace as follows. Compression with BW forced and no duplex asked gives
        /// Grayscale true and DuplexMode Unset. Plain upload with duplex in the metadata gives
        /// Grayscale false and Duplex. Nothing forced or asked gives no FinishingOptions at all.
        /// </summary>
        [Theory]
        [InlineData(true, "true", null, true, "Unset")]      // compressed; black-and-white forced by the server settings
        [InlineData(false, "false", true, false, "Duplex")]  // plain; duplex asked for in the metadata
        [InlineData(false, "false", null, null, null)]       // nothing forced: no finishing options
        public void PrintStoresDocumentAndJobInfoOnSpooler(bool compression, string forceBw, bool? duplex, bool? grayscale, string duplexMode)
        {
            using (var folder = new WorkingFolder())
            using (var standIn = Net.StartStandIn(folder.File("jobs"), ServerSide.ServerMap(), ServerSide.Users))
            {
                var received = new List<string>();
                // RequestHandled may run on the StandIn's threads, so every access to received
                // takes the lock.
                standIn.RequestHandled += line => { lock (received) received.Add(line); };
                // compression is written as "True" or "False" through bool.ToString.
                folder.WriteVersion6(standIn.Data.ControllerPort, $"port=\"{standIn.Data.SpoolerHttpPort}\" secure=\"false\" compression=\"{compression}\"");
                var pdf = folder.Pdf();
                using (var wiring = new Wiring("mpsFinishingBW", forceBw))
                {
                    Assert.True(wiring.Get<IAuthenticator>().Connect());
                    var document = ServerSide.Document("alice", pdf, duplex: duplex);

                    Assert.Equal(PrintResult.Success, wiring.Get<IPrintServer>().Print(document));

                    Assert.True(document.PrintInformation.Printed);
                    Assert.Equal("127.0.0.1", document.PrintInformation.PrinterIp);
                    var job = ServerSide.Jobs(standIn.JobsFolder).Single();
                    // With compression on, the stored bytes are still those of the uncompressed
                    // document.
                    Assert.Equal(File.ReadAllBytes(pdf), job.data);
                    Assert.Equal("MPS: report.pdf", (string)job.info["Title"]);
                    Assert.Equal("alice", (string)job.info["UserName"]);
                    // Size in the job info equals the number of stored document bytes.
                    Assert.Equal(job.data.Length, (long)job.info["Size"]);
                    // The as cast gives null when FinishingOptions is missing or is not an object,
                    // and the null-conditional reads then make both values null, as the third row
                    // expects.
                    var finishing = job.info["FinishingOptions"] as JObject;
                    Assert.Equal(grayscale, (bool?)finishing?["Grayscale"]);
                    Assert.Equal(duplexMode, (string)finishing?["DuplexMode"]);
                    // The stand-in logs a request after it has answered it.
                    Assert.True(Net.WaitUntil(() => { lock (received) return received.Any(l => l.Contains("/ReceiveJob")); }));
                    lock (received)
                        Assert.Equal(compression, received.Single(l => l.Contains("/ReceiveJob")).Contains("gzip"));
                }
            }
        }

        /// <summary>A spooler that reads the whole upload and hangs up without an answer.</summary>
        private static void ReadUploadAndHangUp(TcpListener listener)
        {
            // Serves a single connection and then returns.
            using (var client = listener.AcceptTcpClient())
            {
                var stream = client.GetStream();
                var head = "";
                // Reads the header one byte at a time until the blank line; each byte becomes one
                // char.
                while (!head.EndsWith("\r\n\r\n"))
                    head += (char)stream.ReadByte();
                // A client that sent Expect: 100-continue waits for this interim answer before
                // sending the body. 25 is the byte length of "HTTP/1.1 100 Continue" plus its two
                // CRLFs.
                if (head.Contains("100-continue"))
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), 0, 25);
                // The body buffer is sized from the Content-Length header, matched regardless of
                // case.
                var body = new byte[int.Parse(Regex.Match(head, @"Content-Length: (\d+)", RegexOptions.IgnoreCase).Groups[1].Value)];
                // Stream.Read may return fewer bytes than asked for, so the loop runs until the
                // whole body is in. Leaving the using block then closes the connection without any
                // response.
                for (var read = 0; read < body.Length;)
                    read += stream.Read(body, read, body.Length - read);
            }
        }

        [Fact]
        public void PrintFailsOverWithTheWholeDocumentToSpoolerOfAnotherControllerHostAndFailsWithConnectionFailureWhenNoneAnswers()
        {
            using (var folder = new WorkingFolder())
            using (var controller = ServerSide.Start("127.0.0.1", folder.File("jobs1"), controllerPort: Net.FreePort()))
            {
                // SpoolerProxy uses one spooler port for every host.
                var spoolerPort = Net.FreePort();
                folder.WriteVersion6(controller.Data.ControllerPort, $"port=\"{spoolerPort}\" secure=\"false\" compression=\"false\"", "",
                    "127.0.0.1", "127.0.0.2");
                var pdf = folder.Pdf();
                // IPAddress.Loopback is 127.0.0.1. The listener starts before Wiring exists, so
                // the first upload meets it.
                var hangingUp = new TcpListener(IPAddress.Loopback, spoolerPort);
                hangingUp.Start();
                var upload = Task.Run(() => ReadUploadAndHangUp(hangingUp));
                using (var wiring = new Wiring())
                using (var otherSpooler = ServerSide.Start("127.0.0.2", folder.File("jobs2"), spoolerPort: spoolerPort))
                {
                    Assert.True(wiring.Get<IAuthenticator>().Connect());
                    var printServer = wiring.Get<IPrintServer>();
                    var document = ServerSide.Document("alice", pdf);

                    Assert.Equal(PrintResult.Success, printServer.Print(document));
                    // The listener has read the full upload, which shows the first attempt sent
                    // the whole document before the job moved on.
                    Assert.True(upload.Wait(5000));
                    hangingUp.Stop();
                    Assert.Equal("127.0.0.2", document.PrintInformation.PrinterIp);
                    Assert.Equal(File.ReadAllBytes(pdf), ServerSide.Jobs(otherSpooler.JobsFolder).Single().data);

                    using (var ownSpooler = ServerSide.Start("127.0.0.1", folder.File("jobs3"), spoolerPort: spoolerPort))
                    {
                        Assert.Equal(PrintResult.Success, printServer.Print(document));
                        Assert.Equal("127.0.0.1", document.PrintInformation.PrinterIp);
                        Assert.Single(ServerSide.Jobs(ownSpooler.JobsFolder));
                    }

                    // otherSpooler keeps the one job it stored earlier; the last print adds
                    // nothing there.
                    otherSpooler.Stop();
                    Assert.Equal(PrintResult.ConnectionFailure, printServer.Print(document));
                    Assert.Equal("Connection to all spoolers failed", document.PrintInformation.PrinterIp);
                    Assert.Single(ServerSide.Jobs(otherSpooler.JobsFolder));
                }
            }
        }

        /// <summary>A document whose reading fails after its first bytes.</summary>
        private class UnreadableRest : MemoryStream
        {
            public UnreadableRest(byte[] data) : base(data) { }
            /// <summary>
            /// The first read hands out at most 100 bytes; any read after Position has moved
            /// throws, so the upload breaks partway through.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) =>
                Position > 0 ? throw new IOException("Read error") : base.Read(buffer, offset, Math.Min(count, 100));
        }

        /// <summary>
        /// Sends straight through ISpoolerConnection with a stream that fails after 100 bytes. The
        /// result is ConnectionFailure and the StandIn stores no job from the broken compressed
        /// body.
        /// </summary>
        [Fact]
        public void CompressedUploadOfADocumentThatCannotBeReadToItsEndIsNotPrinted()
        {
            using (var folder = new WorkingFolder())
            using (var standIn = Net.StartStandIn(folder.File("jobs"), ServerSide.ServerMap(), ServerSide.Users))
            {
                folder.WriteVersion6(standIn.Data.ControllerPort, $"port=\"{standIn.Data.SpoolerHttpPort}\" secure=\"false\" compression=\"true\"");
                using (var wiring = new Wiring())
                {
                    var data = new UnreadableRest(File.ReadAllBytes(folder.Pdf()));
                    // Size is the full length of 5023 bytes, more than the stream will ever give.
                    var jobInfo = new JobInfo(Guid.NewGuid(), "MPS: report.pdf", data.Length, "alice");

                    Assert.Equal(PrintResult.ConnectionFailure,
                        wiring.Get<ISpoolerConnection>().Send(new Endpoint("127.0.0.1", standIn.Data.SpoolerHttpPort, "http"), jobInfo, data));
                    Assert.Empty(ServerSide.Jobs(standIn.JobsFolder));
                }
            }
        }

        /// <summary>
        /// A missing file and an empty path both give Failure with no retry lines, although two
        /// read attempts are allowed.
        /// </summary>
        [Theory]
        [InlineData("missing.pdf", 0)] // not found: given up at once
        [InlineData("", 0)]            // not a path: given up at once
        public void FileThatCannotBeOpenedGivesFailure(string fileName, int retries)
        {
            using (var folder = new WorkingFolder())
            using (var log = new LogCapture())
            using (var standIn = Net.StartStandIn(folder.File("jobs"), ServerSide.ServerMap(), ServerSide.Users))
            {
                // Two read attempts with no delay, so any retry would show in the log without
                // slowing the test.
                folder.WriteVersion6(standIn.Data.ControllerPort, $"port=\"{standIn.Data.SpoolerHttpPort}\"",
                    "<errorRecovery fileReadAttempts=\"2\" fileReadAttemptDelaySeconds=\"0\" />");
                using (var wiring = new Wiring())
                {
                    Assert.True(wiring.Get<IAuthenticator>().Connect());
                    // The empty string is passed as it is, not combined with the folder path.
                    var document = ServerSide.Document("alice", fileName == "" ? "" : Path.Combine(folder.Path, fileName));

                    Assert.Equal(PrintResult.Failure, wiring.Get<IPrintServer>().Print(document));
                    Assert.False(document.PrintInformation.Printed);
                    Assert.Equal(retries, log.Lines.Count(l => l.Contains("cannot be opened. Attempt")));
                    Assert.Empty(ServerSide.Jobs(standIn.JobsFolder));
                }
            }
        }
    }

    /// <summary>Version 5: ClientProtocolProxy over the line protocol, RestProxy over the web servlets.</summary>
    public class Version5Tests
    {
        /// <summary>Version-5 settings: a print server that is down, then the stand-in.</summary>
        private static void WriteVersion5(WorkingFolder folder, StandIn standIn) =>
            folder.WriteServiceSettings("version=\"5\"", "<printServers>" +
                $"<add hostIP=\"127.0.0.1\" port=\"{Net.FreePort()}\" webPort=\"{Net.FreePort()}\" />" +
                $"<add hostIP=\"127.0.0.1\" port=\"{standIn.Data.PrintPort}\" webPort=\"{standIn.Data.WebPort}\" /></printServers>");

        /// <summary>
        /// An email or a login is accepted, the shared email gives DuplicateUser, an unknown user
        /// gives Refused, and with the StandIn stopped the result is ConnectionFailure. The first
        /// print server listed is on ports taken from Net.FreePort.
        /// </summary>
        [Theory]
        [InlineData("alice", true, AuthenticationResult.Accepted)]
        [InlineData("alice@example.com", true, AuthenticationResult.Accepted)]
        [InlineData("desk@example.com", true, AuthenticationResult.DuplicateUser)]
        [InlineData("nobody", true, AuthenticationResult.Refused)]
        [InlineData("alice", false, AuthenticationResult.ConnectionFailure)]
        public void ClientProtocolAuthenticatesByEmailOrLogin(string user, bool serverUp, AuthenticationResult expected)
        {
            using (var folder = new WorkingFolder())
            using (var standIn = Net.StartStandIn(folder.File("jobs"), ServerSide.ServerMap(), ServerSide.Users))
            {
                WriteVersion5(folder, standIn);
                using (var wiring = new Wiring())
                {
                    var authenticator = wiring.Get<IAuthenticator>();
                    // No Connect call: with version-5 settings the authenticator already reports
                    // that it is connected.
                    Assert.True(authenticator.IsConnected);
                    if (!serverUp)
                        standIn.Stop();

                    Assert.Equal(expected, authenticator.Authenticate(ServerSide.Document(user)));
                }
            }
        }

        [Theory]
        [InlineData("alice@example.com", "false", PrintResult.Success, "alice", "alice")]                   // signed in: no For line
        [InlineData("stranger@example.com", "true", PrintResult.Success, "stranger@example.com", null)]    // anonymous: For names the owner
        [InlineData("stranger@example.com", "false", PrintResult.Failure, null, null)]                     // refused: nothing sent
        public void ClientProtocolPrintSucceedsWhenStoredJobSizeMatchesFile(string user, string anonymous, PrintResult expected, string owner, string signedIn)
        {
            using (var folder = new WorkingFolder())
            using (var standIn = Net.StartStandIn(folder.File("jobs"), ServerSide.ServerMap(), ServerSide.Users))
            {
                WriteVersion5(folder, standIn);
                var pdf = folder.Pdf();
                // With mpsFinishingBW true, every stored job has FinishingBW true; no duplex is
                // asked for, so FinishingDuplex is None.
                using (var wiring = new Wiring("enableAnonymousMobilePrint", anonymous, "mpsFinishingBW", "true"))
                {
                    var document = ServerSide.Document(user, pdf);

                    Assert.Equal(expected, wiring.Get<IPrintServer>().Print(document));

                    Assert.Equal(expected == PrintResult.Success, document.PrintInformation.Printed);
                    var jobs = ServerSide.Jobs(standIn.JobsFolder);
                    Assert.Equal(expected == PrintResult.Success ? 1 : 0, jobs.Count);
                    // The loop body runs zero times in the refused row, where the count check
                    // above already expects no job.
                    foreach (var (info, data) in jobs)
                    {
                        Assert.Equal(File.ReadAllBytes(pdf), data);
                        Assert.Equal(owner, (string)info["UserName"]);
                        Assert.Equal(signedIn, (string)info["AuthenticatedUser"]);
                        Assert.Equal("MPS: report.pdf", (string)info["Title"]);
                        Assert.Equal("true", (string)info["FinishingBW"]);
                        Assert.Equal("None", (string)info["FinishingDuplex"]);
                    }
                }
            }
        }

        /// <summary>
        /// The first server listed is down, so the first read fails once, switches to the StandIn
        /// and logs the change. The next read goes there first with no new failure line. Once the
        /// StandIn stops, reads give null.
        /// </summary>
        [Fact]
        public void RestProxyReadsConfigurationFromSecondPrintServerWithLicenceRefused()
        {
            using (var folder = new WorkingFolder())
            using (var log = new LogCapture())
            using (var standIn = Net.StartStandIn(folder.File("jobs"), ServerSide.ServerMap()))
            {
                WriteVersion5(folder, standIn);
                using (var wiring = new Wiring())
                {
                    var provider = wiring.Get<IConfigurationProvider>();

                    var map = provider.GetConfiguration();

                    Assert.Equal("SRV", map["mpsJobPrefix"]);
                    // "False" comes capitalized here, unlike the "false" the controller gives in
                    // ControllerTests.
                    Assert.Equal("False", map["enableMobilePrintServer"]); // from the licence servlet
                    Assert.True(log.Contains("Connection to SafeQ configuration was changed"));
                    Assert.NotNull(provider.GetConfiguration()); // the server that answered is now asked first
                    // Exactly one failure line, so the second read did not try the server that is
                    // down.
                    Assert.Single(log.Lines, l => l.Contains("Reading configuration failed"));
                    standIn.Stop();
                    Assert.Null(provider.GetConfiguration());
                }
            }
        }
    }

    /// <summary>The Configuration facade: local settings first, the server's where they leave a value out.</summary>
    public class ConfigurationFacadeTests
    {
        /// <summary>
        /// Row 1 sets every local value and gets them all back. Row 2 leaves securityProtocols
        /// empty with a bare http element, so Tls12, port 5560 and secure come from the server map.
        /// Row 3 sets only the port locally, and secureHttp fills secure as true. In rows 2 and 3
        /// SourceCheckInterval is 1000.
        /// </summary>
        [Theory]
        [InlineData("generalSourceCheckTimeout=\"5000\" ignoreMailBody=\"false\" securityProtocols=\"Tls11\"", "port=\"7000\" secure=\"false\"", 5000, false, "Tls11", 7000, false)]
        [InlineData("securityProtocols=\"\"", "", 1000, true, "Tls12", 5560, true)]
        [InlineData("generalSourceCheckTimeout=\"200\"", "port=\"7000\"", 1000, true, "Tls12", 7000, true)]
        public void LocalValueWinsWhereSetAndServerFillsTheRest(string local, string http, int interval, bool ignoreBody, string protocols, int port, bool secure)
        {
            using (var folder = new WorkingFolder())
            {
                folder.WriteServiceSettings($"version=\"6\" {local}", $"<http {http} />", "127.0.0.1");
                // The server keys differ from the local attribute names: mpsCheckTimeout,
                // mpsIgnoreBody, mpsHttpsSecurityProtocols, spoolerHttpPort and secureHttp.
                using (var wiring = new Wiring("mpsCheckTimeout", "300", "mpsIgnoreBody", "true", "mpsHttpsSecurityProtocols", "Tls12",
                           "spoolerHttpPort", "5560", "secureHttp", "true"))
                {
                    var configuration = wiring.Get<IConfiguration>();
                    // Initialize must finish before the properties are read; 5 seconds is the
                    // limit.
                    Assert.True(configuration.Initialize().Wait(5000));

                    Assert.Equal(interval, configuration.SourceCheckInterval);
                    Assert.Equal(ignoreBody, configuration.IgnoreMailBody);
                    Assert.Equal(protocols, configuration.SecurityProtocols);
                    Assert.Equal(port, configuration.Http.SpoolerPort);
                    Assert.Equal(secure, configuration.Http.Secure);
                }
            }
        }

        /// <summary>
        /// With neither a local nor a server value, certificate chain errors are not ignored and
        /// the protocol set is Tls, Tls11 and Tls12.
        /// </summary>
        [Fact]
        public void SettingsLeftOutKeepCertificateChainChecksAndLeaveSsl3Out()
        {
            using (var folder = new WorkingFolder())
            {
                folder.WriteServiceSettings("version=\"6\"", "<http />", "127.0.0.1");
                using (var wiring = new Wiring())
                {
                    var configuration = wiring.Get<IConfiguration>();
                    Assert.True(configuration.Initialize().Wait(5000));

                    Assert.False(configuration.Http.IgnoreCertificateChainErrors);
                    Assert.Equal(System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12,
                        SecurityProtocolsHelper.Parse(configuration.SecurityProtocols));
                    // Parse gives the same set for text it cannot read as for the setting left
                    // out.
                    Assert.Equal(SecurityProtocolsHelper.Parse(configuration.SecurityProtocols), SecurityProtocolsHelper.Parse("none of them"));
                }
            }
        }
    }
}
