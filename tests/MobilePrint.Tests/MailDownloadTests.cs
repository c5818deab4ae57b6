/*
 * Runs the mail download end to end against real mail servers. MailServerFixture starts one
 * Dovecot instance on loopback IMAP and POP3 ports and makes a folder root, published in
 * MPS_EXCHANGE_ROOT, whose per-user folders of .eml files serve the Exchange-type tests. It also
 * compiles a small executable that only writes its command line to a file. Each test fills a
 * mailbox with Reset. It then builds the service configuration in a WorkingFolder, lets
 * EmailDownloader start the recorder, and parses the recorded arguments into Options. It runs
 * EmailProcessor with those Options, then checks the saved documents and their .ymm metadata
 * against what Remaining reports as still on the server.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using DownloadedEmailSource;
using MimeKit;
using MpsDownloader;
using Newtonsoft.Json;
using Xunit;

namespace MobilePrint.Tests
{
    /// <summary>
    /// One Dovecot (IMAP and POP3 on free loopback ports, one user) and one Exchange stand-in root for the
    /// test class, plus a stand-in MpsDownloader.exe that only records the arguments it was started with
    /// (the real one stops at its licence check).
    /// </summary>
    public sealed class MailServerFixture : IDisposable
    {
        /// <summary>
        /// These values go into the passwd-file and are also the defaults of EmailSourceElement.
        /// The space in the password has to survive the command line that EmailDownloader builds
        /// and Options parses back.
        /// </summary>
        public const string User = "mps-user", Password = "s3cret pass";
        /// <summary>
        /// A fresh GUID-named folder per fixture keeps Dovecot's run, state, log and mail files
        /// apart from any other run.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "mps-dovecot-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Both ports are chosen before dovecot.conf is written, because its inet_listener blocks
        /// name them.
        /// </summary>
        public readonly int ImapPort = Net.FreePort(), Pop3Port = Net.FreePort();
        public readonly string Recorder, ExchangeRoot;

        public MailServerFixture()
        {
            Directory.CreateDirectory(dir);
            ExchangeRoot = Directory.CreateDirectory(Path.Combine(dir, "exchange")).FullName;
            // The variable is set before any test runs and cleared again in Dispose.
            Environment.SetEnvironmentVariable("MPS_EXCHANGE_ROOT", ExchangeRoot);
            // Each passwd-file line has the form user:{PLAIN}password:uid:gid::home. The uid and
            // gid here match the chown in Deliver, so Dovecot can read the mail files the test
            // writes.
            File.WriteAllText(Path.Combine(dir, "users"), $"{User}:{{PLAIN}}{Password}:65534:65534::{dir}/mail/{User}\n");
            File.WriteAllText(Path.Combine(dir, "dovecot.conf"), string.Join("\n",
                $"base_dir = {dir}/run", $"state_dir = {dir}/state", $"log_path = {dir}/dovecot.log", $"info_log_path = {dir}/dovecot.log",
                "listen = 127.0.0.1", "protocols = imap pop3", "ssl = no", "disable_plaintext_auth = no", "auth_mechanisms = plain",
                $"passdb {{\n driver = passwd-file\n args = scheme=PLAIN username_format=%u {dir}/users\n}}",
                $"userdb {{\n driver = passwd-file\n args = username_format=%u {dir}/users\n}}",
                $"mail_location = maildir:{dir}/mail/%u/Maildir", "pop3_uidl_format = %08Xu%08Xv",
                $"service imap-login {{\n inet_listener imap {{\n port = {ImapPort}\n }}\n inet_listener imaps {{\n port = 0\n }}\n}}",
                $"service pop3-login {{\n inet_listener pop3 {{\n port = {Pop3Port}\n }}\n inet_listener pop3s {{\n port = 0\n }}\n}}", ""));
            // The dovecot command returns while the daemon keeps running. Readiness is therefore
            // found by polling both ports rather than by the exit of this call.
            Run("dovecot", $"-c {dir}/dovecot.conf");
            // If the ports never answer, the Dovecot log goes into the exception so the cause is
            // visible in the test output.
            if (!Net.WaitUntil(() => Listening(ImapPort) && Listening(Pop3Port)))
                throw new InvalidOperationException("Dovecot did not start: " + File.ReadAllText(Path.Combine(dir, "dovecot.log")));

            // The recorder is compiled once per fixture under the downloader's file name, and each
            // test copies it into its own working folder.
            Recorder = Path.Combine(dir, "recorder", "MpsDownloader.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(Recorder));
            // The generated program writes its arguments, joined by NUL, to downloader-args.txt in
            // its current directory. No argument can contain NUL, so RecordedArguments splits them
            // back exactly, spaces and quotes included.
            var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = Recorder },
                "static class Recorder { static void Main(string[] args) { System.IO.File.WriteAllText(\"downloader-args.txt\", string.Join(\"\\0\", args)); } }");
            // A compile failure aborts the fixture with every compiler error listed.
            if (compiled.Errors.HasErrors)
                throw new InvalidOperationException(string.Join("\n", compiled.Errors.Cast<CompilerError>()));
        }

        /// <summary>Empties the mailbox of the user on the server of the type and puts the messages into it.</summary>
        public void Reset(EmailSourceTypes type, string user, params MimeMessage[] messages)
        {
            // For Maildir the folder is Maildir/new. Deleting its parent therefore also removes
            // cur, tmp and Dovecot's own files, so no earlier message state survives. For Exchange
            // only the user's folder goes.
            var folder = MailboxFolder(type, user);
            if (Directory.Exists(folder))
                Directory.Delete(type == EmailSourceTypes.Exchange ? folder : Path.GetDirectoryName(folder), true);
            Directory.CreateDirectory(folder);
            Deliver(type, user, messages);
        }

        public void Deliver(EmailSourceTypes type, string user, params MimeMessage[] messages)
        {
            var folder = MailboxFolder(type, user);
            // Exchange files are named from ticks and Message-Id. Maildir files need unique names
            // in new, so ticks plus a GUID are used.
            foreach (var message in messages)
                message.WriteTo(Path.Combine(folder, type == EmailSourceTypes.Exchange
                    ? $"{DateTime.UtcNow.Ticks}-{message.MessageId}.eml" : $"{DateTime.UtcNow.Ticks}.M{Guid.NewGuid():N}.localhost"));
            // A Maildir needs cur and tmp beside new. The chown hands the whole mail tree to the
            // uid and gid from the users file after every delivery.
            if (type != EmailSourceTypes.Exchange)
            {
                Directory.CreateDirectory(Path.Combine(folder, "..", "cur"));
                Directory.CreateDirectory(Path.Combine(folder, "..", "tmp"));
                Run("chown", $"-R 65534:65534 {dir}/mail");
            }
        }

        /// <summary>The subjects of the messages left in the mailbox, read from the server's own files.</summary>
        public List<string> Remaining(EmailSourceTypes type, string user)
        {
            // Dovecot moves messages it has seen from new to cur, so both are read. The subjects
            // are sorted so assertions do not depend on delivery order.
            var folder = MailboxFolder(type, user);
            var files = type == EmailSourceTypes.Exchange ? Directory.GetFiles(folder, "*.eml")
                : Directory.GetFiles(folder).Concat(Directory.GetFiles(Path.Combine(folder, "..", "cur")));
            return files.Select(f => MimeMessage.Load(f).Subject).OrderBy(s => s).ToList();
        }

        /// <summary>
        /// Only Exchange mailboxes depend on the user argument. The Maildir path always uses User,
        /// the single Dovecot account.
        /// </summary>
        private string MailboxFolder(EmailSourceTypes type, string user) => type == EmailSourceTypes.Exchange
            ? Path.Combine(ExchangeRoot, user) : Path.Combine(dir, "mail", User, "Maildir", "new");

        /// <summary>
        /// The port counts as listening as soon as a TCP connect succeeds; a refused connect gives
        /// false.
        /// </summary>
        private static bool Listening(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>
        /// Blocks until the command exits; its exit code is not checked.
        /// </summary>
        private static void Run(string program, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
                process.WaitForExit();
        }

        /// <summary>
        /// Dovecot is stopped with the same config it was started with. An IOException while
        /// deleting the folder is swallowed, so leftover open files do not fail the test run.
        /// </summary>
        public void Dispose()
        {
            Run("dovecot", $"-c {dir}/dovecot.conf stop");
            Environment.SetEnvironmentVariable("MPS_EXCHANGE_ROOT", null);
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The mail download: MpsDownloader's processing behind its licence check, given the Options parsed from
    /// the arguments that EmailDownloader really starts it with, against Dovecot and the Exchange stand-in;
    /// and EmailSource, which runs the downloader and picks up what it saved.
    /// </summary>
    public class MailDownloadTests : IClassFixture<MailServerFixture>
    {
        /// <summary>
        /// The Czech text uses letters outside ASCII that ISO-8859-2 encodes. Reading the saved
        /// body with any other encoding changes the string.
        /// </summary>
        private const string Sender = "jan@example.com", CzechText = "Příliš žluťoučký kůň úpěl ďábelské ódy.";
        /// <summary>
        /// Arbitrary bytes, including 0x00 and 0xFF, that are compared byte for byte after
        /// download. Any text conversion along the way would make that comparison fail.
        /// </summary>
        private static readonly byte[] Scan = { 0x25, 0x50, 0x44, 0x46, 0x2d, 0x31, 0x2e, 0x34, 0x0a, 0x00, 0xff };
        private readonly MailServerFixture server;

        public MailDownloadTests(MailServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Every mail has the fixed Sender, which Group checks in the metadata. Each also gets a
        /// fresh Message-Id, so Exchange file names and server ids never repeat between mails.
        /// </summary>
        private static MimeMessage Mail(string subject, MimeEntity body)
        {
            var message = new MimeMessage { Subject = subject, Body = body };
            message.From.Add(new MailboxAddress("Jan Novák", Sender));
            message.To.Add(new MailboxAddress("Print", "print@example.com"));
            message.MessageId = Guid.NewGuid().ToString("N") + "@example.com";
            return message;
        }

        /// <summary>
        /// Attachments are octet-stream and base64, so their bytes reach the downloader unchanged.
        /// </summary>
        private static MimePart Attachment(string name, byte[] content) => new MimePart("application", "octet-stream")
        {
            Content = new MimeContent(new MemoryStream(content)), ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
            ContentTransferEncoding = ContentEncoding.Base64, FileName = name
        };

        /// <summary>A plain text body in ISO-8859-2 and one attachment.</summary>
        private static MimeMessage TextMail()
        {
            // SetText both sets the charset parameter and encodes the text in ISO-8859-2.
            var body = new TextPart("plain");
            body.SetText("iso-8859-2", CzechText);
            return Mail("Invoice March", new Multipart("mixed") { body, Attachment("scan.pdf", Scan) });
        }

        /// <summary>An HTML body with an inline image, two attachments and one that the settings ignore.</summary>
        private static MimeMessage HtmlMail()
        {
            // The cid reference ties the img tag to the linked resource whose ContentId is set on
            // the next line. The tests then look for that part inside the saved MHTML.
            var builder = new BodyBuilder { HtmlBody = "<p>Hello <b>world</b><img src=\"cid:logo@example.com\"></p>" };
            builder.LinkedResources.Add("logo.png", new byte[] { 0x89, 0x50, 0x4e, 0x47 }).ContentId = "logo@example.com";
            builder.Attachments.Add(Attachment("notes.txt", new byte[] { 0x6e, 0x6f, 0x74, 0x65 }));
            builder.Attachments.Add(Attachment("data.csv", new byte[] { 0x61, 0x3b, 0x62 }));
            // This name matches the ignoredAttachments pattern "*.P7S" only case-insensitively.
            // The first test expects just notes.txt and data.csv to be saved from this mail.
            builder.Attachments.Add(Attachment("smime.p7s", new byte[] { 0x30, 0x82 }));
            return Mail("Hello", builder.ToMessageBody());
        }

        /// <summary>
        /// Supplies a fixed dictionary as the settings that SafeQConfiguration reads from the
        /// server.
        /// </summary>
        private class ServerSettings : IConfigurationProvider
        {
            private readonly Dictionary<string, string> map;
            public ServerSettings(Dictionary<string, string> map) { this.map = map; }
            public Dictionary<string, string> GetConfiguration() => map;
        }

        /// <summary>
        /// The service's configuration as the program builds it: the local settings file with the given
        /// e-mail source, and the server settings that a licensed server sends.
        /// </summary>
        private static async Task<IConfiguration> ServiceConfiguration(WorkingFolder folder, string emailSource, bool ignoreMailBody = false)
        {
            // The settings file gets exactly one emailSources entry, so callers can use
            // EmailSources.Single().
            folder.WriteServiceSettings("version=\"6\"", $"<emailSources><add {emailSource} /></emailSources>", "127.0.0.1");
            // The quoted licence password, the space after the comma in ignoredAttachments and the
            // two protocols are checked after the argument round trip in the EmailSource test.
            // There they must come back as "lic \"pass\"", two trimmed patterns and Tls11 | Tls12.
            var configuration = new Configuration.Configuration(new MpsConfiguration("MobilePrint.exe.config", "conf/controllerIPs.config"),
                new SafeQConfiguration(new ServerSettings(new Dictionary<string, string>
                {
                    ["enableMobilePrintServer"] = "true", ["mpsIgnoreBody"] = ignoreMailBody.ToString(), ["mpsCheckTimeout"] = "1000",
                    ["ignoredAttachments"] = "*.P7S, logo?.png", ["mpsConvertorPass"] = "lic \"pass\"", ["mpsHttpsSecurityProtocols"] = "Tls11, Tls12"
                })));
            // EmailSources and SpoolPath are read only after Initialize has completed.
            await configuration.Initialize();
            return configuration;
        }

        /// <summary>
        /// The Dovecot types get host and port; port overrides the fixture's port for the
        /// unreachable case. The user name is escaped because it sits inside an XML attribute. For
        /// example, print "desk" 2 becomes print &amp;quot;desk&amp;quot; 2.
        /// </summary>
        private string EmailSourceElement(EmailSourceTypes type, string user = MailServerFixture.User, string password = MailServerFixture.Password, int? port = null) =>
            (type == EmailSourceTypes.Exchange ? "type=\"Exchange\" host=\"mail.example.com\" domain=\"ACME\""
                : $"type=\"{type}\" host=\"127.0.0.1\" port=\"{port ?? (type == EmailSourceTypes.Imap ? server.ImapPort : server.Pop3Port)}\" secure=\"False\"")
            + $" userName=\"{System.Security.SecurityElement.Escape(user)}\" password=\"{password.Encrypt()}\"";

        /// <summary>The arguments that the recording MpsDownloader.exe in the working folder was last started with.</summary>
        private static string[] RecordedArguments() => File.ReadAllText("downloader-args.txt").Split('\0');

        /// <summary>
        /// Runs EmailDownloader for the configured source as EmailSource does, and gives the Options that
        /// MpsDownloader parses from its command line, with the mail folder made as its Main makes it.
        /// </summary>
        private async Task<Options> DownloaderOptions(WorkingFolder folder, string emailSource, bool ignoreMailBody = false)
        {
            // Reads the configuration first, because the mail folder and the source settings come
            // from it.
            var configuration = await ServiceConfiguration(folder, emailSource, ignoreMailBody);
            var settings = configuration.EmailSources.Single();
            // EmailDownloader is given the recorder under the downloader's name, so the arguments
            // it would pass end up in downloader-args.txt.
            File.Copy(server.Recorder, folder.File("MpsDownloader.exe"));
            // The mail folder is the spool subfolder named after the source id. That same folder
            // comes back as options.DocumentPath.
            using (var downloader = new EmailDownloader(settings, configuration, Path.Combine(configuration.SpoolPath, settings.SourceId)))
                downloader.RunProcess();
            // Options parses the recorded arguments exactly as the downloader's command line would
            // be parsed.
            var options = new Options(RecordedArguments());
            // The recorder creates no folders, so the mail folder is made here before
            // EmailProcessor writes into it.
            Directory.CreateDirectory(options.DocumentPath);
            return options;
        }

        /// <summary>
        /// Gives ProcessMessages' result; the failed-login tests expect false from it.
        /// </summary>
        private static async Task<bool> Download(Options options)
        {
            using (var processor = new EmailProcessor(options))
                return await processor.ProcessMessages();
        }

        /// <summary>The saved documents of a mail folder with their metadata, ordered by name after the GUID prefix.</summary>
        private static List<(string Path, string Name, Metadata Meta)> SavedDocuments(string folder) => Directory.GetFiles(folder)
            .Where(f => Path.GetExtension(f) != ".ymm" && Path.GetExtension(f) != ".mdpm")
            .Select(f => (f, Path.GetFileName(f).Substring(36), JsonConvert.DeserializeObject<Metadata>(File.ReadAllText(Path.ChangeExtension(f, ".ymm")))))
            .OrderBy(d => d.Item2, StringComparer.Ordinal).ToList();

        /// <summary>The documents of one mail: one group id (also their file-name prefix), the group size and the sender.</summary>
        private static List<(string Path, string Name, Metadata Meta)> Group(List<(string Path, string Name, Metadata Meta)> documents, string subject, int count)
        {
            // Documents belong to a mail by OriginalSubject. Each must share the first one's
            // GroupId, start its file name with that id, and carry the expected group size and
            // sender.
            var group = documents.Where(d => d.Meta.OriginalSubject == subject).ToList();
            Assert.All(group, d =>
            {
                Assert.Equal(group[0].Meta.GroupId, d.Meta.GroupId);
                Assert.StartsWith(d.Meta.GroupId.ToString(), Path.GetFileName(d.Path));
                Assert.Equal(count, d.Meta.NumberOfDocumentsInGroup);
                Assert.Equal(Sender, d.Meta.User);
                Assert.Equal(Sender, d.Meta.Email);
            });
            return group;
        }

        [Theory]
        [InlineData(EmailSourceTypes.Imap)]
        [InlineData(EmailSourceTypes.Pop3)]
        [InlineData(EmailSourceTypes.Exchange)]
        public async Task DownloadSavesEachMailAsOneGroupOfDocumentsWithMetadataAndDeletesItOnTheServer(EmailSourceTypes type)
        {
            using (var folder = new WorkingFolder())
            {
                // Reset runs before DownloaderOptions, so the mailbox holds exactly these two
                // mails when the download starts.
                server.Reset(type, MailServerFixture.User, TextMail(), HtmlMail());
                var options = await DownloaderOptions(folder, EmailSourceElement(type));

                Assert.True(await Download(options));

                // Names are compared after the 36-character GUID prefix. For example,
                // "{guid}-Att0-scan.pdf" becomes "-Att0-scan.pdf".
                var documents = SavedDocuments(options.DocumentPath);
                // The text mail yields two documents, its attachment and its body. The HTML mail
                // yields three: two attachments and the body, with smime.p7s ignored and the image
                // kept inside the MHTML.
                var text = Group(documents, "Invoice March", 2);
                var html = Group(documents, "Hello", 3);
                Assert.Equal(5, documents.Count);
                Assert.NotEqual(text[0].Meta.GroupId, html[0].Meta.GroupId);
                // Ordinal sorting puts "-Att…" before "-EmailBody-…", which fixes the order of the
                // expected names.
                Assert.Equal(new[] { "-Att0-scan.pdf", "-EmailBody-Invoice March.txt" }, text.Select(d => d.Name));
                Assert.Equal(new[] { "-Att0-notes.txt", "-Att1-data.csv", "-EmailBody-Hello.mhtml" }, html.Select(d => d.Name));
                // Body documents carry no FileName; attachments keep their original names.
                Assert.Equal(new[] { "scan.pdf", null, "notes.txt", "data.csv", null }, text.Concat(html).Select(d => d.Meta.FileName));
                Assert.Equal(Scan, File.ReadAllBytes(text[0].Path));
                Assert.Equal("a;b", File.ReadAllText(html[1].Path));

                // The text body is read back in the encoding its metadata names, as the text converter reads it.
                var encoding = new DocumentToPrint(Sender, text[1].Path, text[1].Meta).Encoding;
                // DocumentToPrint derives the encoding from the metadata, and the body file must
                // decode with it back to the original Czech text.
                Assert.Equal("iso-8859-2", encoding.WebName);
                Assert.Equal(CzechText, File.ReadAllText(text[1].Path, encoding));
                Assert.Null(html[2].Meta.Encoding);
                // The HTML body is saved as MIME, so it loads as a message that still holds the
                // linked image by its Content-Id.
                var mhtml = MimeMessage.Load(html[2].Path);
                Assert.Contains("Hello <b>world</b>", mhtml.HtmlBody);
                Assert.Contains(mhtml.BodyParts, p => p.ContentId == "logo@example.com");

                // After a successful run the server mailbox must be empty.
                Assert.Empty(server.Remaining(type, MailServerFixture.User));
                // ProcessedMessages.mdpm must then list two distinct ids, one per mail.
                Assert.Equal(2, File.ReadAllLines(Path.Combine(options.DocumentPath, "ProcessedMessages.mdpm")).Distinct().Count());
            }
        }

        [Theory]
        [InlineData(EmailSourceTypes.Imap)]
        [InlineData(EmailSourceTypes.Pop3)]
        [InlineData(EmailSourceTypes.Exchange)]
        public async Task RecordedMessagesAreDeletedWithoutBeingSavedAgainAndIdsNoLongerOnTheServerAreDropped(EmailSourceTypes type)
        {
            using (var folder = new WorkingFolder())
            {
                server.Reset(type, MailServerFixture.User, TextMail());
                var options = await DownloaderOptions(folder, EmailSourceElement(type));
                string recorded;
                // A client matching the source type lists the server ids as the downloader sees
                // them.
                using (EmailClient client = type == EmailSourceTypes.Imap ? new MpsDownloader.ImapClient(options)
                    : type == EmailSourceTypes.Pop3 ? new MpsDownloader.Pop3Client(options) : (EmailClient)new EwsClient(options))
                {
                    Assert.True(client.Initialize());
                    // The single id of the one mail is written into the processed list below, as
                    // if its save had been recorded but its delete had failed.
                    recorded = client.ListMessageHeaders().Single();
                }
                // The second mail arrives after the listing, so only it is new to the downloader.
                server.Deliver(type, MailServerFixture.User, HtmlMail());
                var processed = Path.Combine(options.DocumentPath, "ProcessedMessages.mdpm");
                // "gone-from-server" matches nothing on the server and is expected to be dropped.
                File.WriteAllLines(processed, new[] { "gone-from-server", recorded });

                Assert.True(await Download(options));

                // Only the new mail is saved, so the recorded one is not saved a second time.
                Assert.All(SavedDocuments(options.DocumentPath), d => Assert.Equal("Hello", d.Meta.OriginalSubject));
                Assert.Equal(3, SavedDocuments(options.DocumentPath).Count);
                var lines = File.ReadAllLines(processed);
                // The recorded id stays first, the unknown id disappears, and the new mail's id is
                // added, for two lines in all.
                Assert.Equal(recorded, lines[0]);
                Assert.Equal(2, lines.Length);
                Assert.NotEqual(recorded, lines[1]);
                // The recorded message, whose delete had failed, is deleted now; the new one once saved.
                Assert.Empty(server.Remaining(type, MailServerFixture.User));
            }
        }

        [Fact]
        public async Task DownloaderRefusesAnUnknownMailType()
        {
            using (var folder = new WorkingFolder())
            {
                // The Pop3 source must come through the arguments as EmailType.Pop3.
                Assert.Equal(EmailType.Pop3, (await DownloaderOptions(folder, EmailSourceElement(EmailSourceTypes.Pop3))).Type);

                var arguments = RecordedArguments();
                // The first recorded argument is the mail type, and Options rejects "Pop" with an
                // ArgumentException.
                arguments[0] = "Pop";
                Assert.Throws<ArgumentException>(() => new Options(arguments));
            }
        }

        [Fact]
        public async Task IgnoreMailBodySavesTheBodyOnlyForAMailWithoutSavedAttachments()
        {
            using (var folder = new WorkingFolder())
            {
                // This mail's only attachment matches the ignored *.P7S pattern, so it has no
                // attachment that gets saved.
                var signedOnly = new TextPart("plain") { Text = "Print me" };
                server.Reset(EmailSourceTypes.Imap, MailServerFixture.User, HtmlMail(),
                    Mail("Signed", new Multipart("mixed") { signedOnly, Attachment("smime.p7s", new byte[] { 1 }) }));
                var options = await DownloaderOptions(folder, EmailSourceElement(EmailSourceTypes.Imap), ignoreMailBody: true);
                Assert.True(options.IgnoreMailBody);

                Assert.True(await Download(options));

                var documents = SavedDocuments(options.DocumentPath);
                // With IgnoreMailBody, the HTML mail keeps only its two attachments, which gives a
                // group size of 2. The signed mail has nothing else saved, so its body is saved as
                // a group of 1.
                Assert.Equal(new[] { "-Att0-notes.txt", "-Att1-data.csv" }, Group(documents, "Hello", 2).Select(d => d.Name));
                var body = Group(documents, "Signed", 1).Single();
                Assert.Equal("-EmailBody-Signed.txt", body.Name);
                Assert.Equal("Print me", File.ReadAllText(body.Path));
                Assert.Equal(3, documents.Count);
            }
        }

        [Theory]
        [InlineData(EmailSourceTypes.Imap, MailServerFixture.User, "wrong", true)]
        [InlineData(EmailSourceTypes.Pop3, MailServerFixture.User, "wrong", true)]
        [InlineData(EmailSourceTypes.Imap, MailServerFixture.User, MailServerFixture.Password, false)]
        [InlineData(EmailSourceTypes.Pop3, MailServerFixture.User, MailServerFixture.Password, false)]
        [InlineData(EmailSourceTypes.Exchange, "no-such-mailbox", MailServerFixture.Password, true)]
        public async Task AFailedLoginOrAnUnreachableServerGivesFalseAndTouchesNothing(EmailSourceTypes type, string user, string password, bool reachable)
        {
            using (var folder = new WorkingFolder())
            {
                server.Reset(type, MailServerFixture.User, TextMail());
                // An unreachable server gets a port from FreePort with nothing listening on it. An
                // Exchange login fails because no folder exists for no-such-mailbox.
                var options = await DownloaderOptions(folder, EmailSourceElement(type, user, password, reachable ? (int?)null : Net.FreePort()));

                Assert.False(await Download(options));

                // Not even ProcessedMessages.mdpm may be written when the download fails.
                Assert.Empty(Directory.GetFiles(options.DocumentPath));
                // The mail stays on the server.
                Assert.Equal(new[] { "Invoice March" }, server.Remaining(type, MailServerFixture.User));
            }
        }

        [Fact]
        public async Task EmailSourceInitializationCreatesItsFoldersAndNeedsTheDownloaderBesideIt()
        {
            using (var folder = new WorkingFolder())
            {
                var configuration = await ServiceConfiguration(folder, EmailSourceElement(EmailSourceTypes.Imap));
                var sourceId = configuration.EmailSources.Single().SourceId;
                using (var source = new EmailSource(sourceId, configuration))
                {
                    // Initialize fails while no MpsDownloader.exe sits beside the service, but it
                    // has already created the MutualExclusion folder.
                    Assert.False(source.Initialize());
                    Assert.True(Directory.Exists(Path.Combine(configuration.SpoolPath, sourceId, "MutualExclusion")));

                    File.Copy(server.Recorder, folder.File("MpsDownloader.exe"));
                    // The same source initializes once the executable has been copied in.
                    Assert.True(source.Initialize());
                }
            }
        }

        [Fact]
        public async Task EmailSourceRunsTheDownloaderAndPublishesWhatItSavedWhileAFileWithoutMetadataWaits()
        {
            // A user name with spaces and quotes, and a password with a space, a quote and a
            // non-ASCII letter, test the quoting of the command line end to end.
            const string user = "print \"desk\" 2";
            using (var folder = new WorkingFolder())
            {
                // The Exchange mailbox folder is named after that user name as it stands.
                server.Reset(EmailSourceTypes.Exchange, user, TextMail(), HtmlMail());
                var configuration = await ServiceConfiguration(folder, EmailSourceElement(EmailSourceTypes.Exchange, user, "pa ss\"wörd"));
                var mailFolder = Path.Combine(configuration.SpoolPath, configuration.EmailSources.Single().SourceId);
                File.Copy(server.Recorder, folder.File("MpsDownloader.exe"));
                var published = new ConcurrentQueue<DocumentToPrint>();
                using (var source = new EmailSource(configuration.EmailSources.Single().SourceId, configuration))
                using (source.Documents.Subscribe(published.Enqueue))
                {
                    Assert.True(source.Initialize());
                    source.Start();
                    // The recorder writes the file in one call, but it may be read while
                    // incomplete. Waiting for all 15 arguments ensures the whole command line is
                    // there.
                    Assert.True(Net.WaitUntil(() => File.Exists("downloader-args.txt") && RecordedArguments().Length == 15));
                    source.Stop();

                    var options = new Options(RecordedArguments());
                    // Every value must come back from the command line exactly as configured.
                    Assert.Equal((EmailType.Exchange, "mail.example.com", user, "pa ss\"wörd", "ACME"), (options.Type, options.Host, options.UserName, options.Password, options.Domain));
                    Assert.Equal((mailFolder, "lic \"pass\"", 50, false), (options.DocumentPath, options.AsposeLicensePassword, options.MaxEmailsPerBatch, options.IgnoreMailBody));
                    Assert.Equal(new[] { "*.P7S", "logo?.png" }, options.IgnoredAttachments);
                    Assert.Equal(SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12, options.securityProtocols);

                    // What MpsDownloader does with these arguments once past its licence check.
                    Assert.True(await Download(options));
                    // A file without a .ymm beside it must stay in the mail folder and not be
                    // published.
                    File.WriteAllText(Path.Combine(mailFolder, "waiting.pdf"), "no metadata yet");
                    // The second start publishes the five documents saved by the download above.
                    source.Start();
                    Assert.True(Net.WaitUntil(() => published.Count == 5));
                }

                Assert.All(published, d =>
                {
                    Assert.Equal(DocumentSourceType.Email, d.Source);
                    Assert.Equal(Sender, d.Username);
                    // Published documents are moved out of the mail folder into SpoolPath itself.
                    Assert.Equal(configuration.SpoolPath, Path.GetDirectoryName(d.FullFileName));
                    Assert.True(File.Exists(d.FullFileName));
                });
                Assert.Equal(new[] { "data.csv", "notes.txt", "scan.pdf" }, published.Select(d => d.Metadata.FileName).Where(n => n != null).OrderBy(n => n));
                // Only the processed list and the file without metadata remain in the mail folder.
                Assert.Equal(new[] { "ProcessedMessages.mdpm", "waiting.pdf" }, Directory.GetFiles(mailFolder).Select(Path.GetFileName).OrderBy(n => n));
                // The MutualExclusion folder must be left empty once the source is disposed.
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(mailFolder, "MutualExclusion")));
            }
        }
    }
}
