/*
 * Runs MobilePrintService's start and checks the local settings it loads and the failure paths it
 * takes, together with the conversion configuration, metadata file-name cleaning and the mail
 * attachment ignore list. Each test sets up a WorkingFolder holding the settings and a LogCapture
 * for the logged lines. The start tests pass a RecordingHost and read failures from its Stopped
 * event, the tracker and the log.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Configuration;
using Contracts;
using MpsDownloader;
using Topshelf;
using Xunit;

namespace MobilePrint.Tests
{
    /// <summary>The service's start through MobilePrintService, and the local rules it rests on.</summary>
    public class ServiceStartTests
    {
        /// <summary>
        /// Only Stop does anything. It sets Stopped so a test can block until the service asks its
        /// host to stop.
        /// </summary>
        private class RecordingHost : HostControl
        {
            public readonly ManualResetEventSlim Stopped = new ManualResetEventSlim();
            public void RequestAdditionalTime(TimeSpan timeRemaining) { }
            public void Stop() => Stopped.Set();
            public void Restart() { }
        }

        [Fact]
        public void StartLoadsLocalSettingsCreatesSpoolAndStopsWithErrorWhenControllerIsUnreachable()
        {
            using (var folder = new WorkingFolder())
            using (var log = new LogCapture())
            {
                var port = Net.FreePort();
                // The password is written encrypted and is expected back as "s3cret". The relative
                // failedFiles folder is expected to resolve under the working folder.
                // generalSourceCheckTimeout is expected to surface as SourceCheckInterval.
                folder.WriteServiceSettings($"version=\"6\" generalSourceCheckTimeout=\"200\"",
                    $"<communicator controllerPort=\"{port}\" /><http secure=\"false\" />" +
                    "<failedFiles folder=\"Broken\" />" +
                    $"<emailSources><add type=\"Pop3\" host=\"localhost\" userName=\"print@example.com\" password=\"{"s3cret".Encrypt()}\" /></emailSources>",
                    "127.0.0.1");
                var tracker = new UnhandledExceptionTracker();
                var service = new MobilePrintService(tracker);
                var host = new RecordingHost();

                // Start returns true even though the controller is unreachable. That failure is
                // reported later, through the host.
                Assert.True(service.Start(host));

                Assert.True(Directory.Exists(Path.Combine(folder.Path, "Spool")));
                var settings = service.Container.Resolve<MpsConfiguration>();
                Assert.Equal(6, settings.Version);
                Assert.Equal(200, settings.SourceCheckInterval);
                Assert.Equal(Path.Combine(folder.Path, "Broken"), settings.FailedFiles.Path);
                // No port, max age, recovery interval or secure mode is written, so these asserts
                // pin the values the configuration fills in itself: 7 days, 15 seconds, Pop3 port
                // 995 and Auto.
                Assert.Equal(TimeSpan.FromDays(7), settings.FailedFiles.MaxAge);
                Assert.Equal(TimeSpan.FromSeconds(15), settings.ConnectionRecoveryInterval);
                Assert.Null(settings.Http.SpoolerPort);
                Assert.Equal(new[] { "127.0.0.1" }, settings.Communicator.ControllerHosts);
                var mailbox = settings.EmailSources.Single();
                Assert.Equal("s3cret", mailbox.Password);
                Assert.Equal(995, mailbox.Port);
                Assert.Equal(EmailSecure.Auto, mailbox.Secure);

                // Waits up to 15 seconds for the service to call Stop after it gives up on the
                // controller. The error flag and the log line are checked only after that.
                Assert.True(host.Stopped.Wait(15000));
                Assert.True(tracker.IsErrorSet);
                Assert.True(log.Contains("Cannot connect to SafeQ, stopping service."));
                Assert.True(service.Stop(host));
            }
        }

        /// <summary>
        /// Both a missing hosts file and an empty JSON array must make Start fail.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("[]")]
        public void StartFailsWithoutControllerHosts(string hostsFile)
        {
            using (var folder = new WorkingFolder())
            using (var log = new LogCapture())
            {
                folder.WriteServiceSettings("version=\"6\"");
                // WriteServiceSettings always writes the hosts file, as "[]" when no hosts are
                // given. The null case therefore has to delete it.
                if (hostsFile == null)
                    File.Delete(folder.File("conf/controllerIPs.config"));
                else
                    folder.File("conf/controllerIPs.config", hostsFile);

                // Unlike the unreachable-controller case, this failure comes back synchronously as
                // false.
                Assert.False(new MobilePrintService(new UnhandledExceptionTracker()).Start(new RecordingHost()));
                Assert.True(log.Contains("Error occurred during loading local mpsConfiguration"));
            }
        }

        [Fact]
        public void ConversionConfigurationQueuesConvertersPerExtensionInFileOrder()
        {
            using (var folder = new WorkingFolder())
            {
                // ".png, ,.jpg," is expected to yield only .png and .jpg. Entries for an extension
                // queue in file order. The .doc entry with an empty converter adds no key.
                folder.File("conf/conversion.config",
                    "<conversionConfig><for extensions=\".pdf\" convert-by=\"aspose\" />" +
                    "<for extensions=\".png, ,.jpg,\" convert-by=\"iText\" /><for extensions=\".png\" convert-by=\"imageMagickCmd\" />" +
                    "<for extensions=\".doc\" convert-by=\"\" />" +
                    "<options><option key=\"conversionTimeout\" value=\"5000\" /></options></conversionConfig>");

                var configuration = new ConversionConfiguration();

                Assert.Equal(new[] { "noConversion", "aspose" }, configuration.ExtensionConverters[".pdf"]);
                Assert.Equal(new[] { "iText", "imageMagickCmd" }, configuration.ExtensionConverters[".png"]);
                Assert.Equal(new[] { ".pdf", ".png", ".jpg" }, configuration.ExtensionConverters.Keys);
                // Converter names are expected once each, in order of first appearance.
                Assert.Equal(new[] { "noConversion", "aspose", "iText", "imageMagickCmd" }, configuration.ConverterNames);
                Assert.Equal("5000", configuration.Options["conversionTimeout"]);
            }
        }

        [Fact]
        public void MetadataFileNameDropsCharactersWindowsForbids()
        {
            // Removing <, >, :, * and ? turns "a<b> c:d*?.pdf" into "ab cd.pdf". A null name stays
            // null.
            Assert.Equal("ab cd.pdf", new Metadata { FileName = "a<b> c:d*?.pdf" }.FileName);
            Assert.Null(new Metadata { FileName = null }.FileName);
        }

        /// <summary>
        /// The subject holds ':' and '/', so the saved body's file name shows how the subject is
        /// cleaned.
        /// </summary>
        private class TestMessage : EmailMessage
        {
            public TestMessage(Options options, params string[] attachmentNames) : base(options)
            {
                Attachments = attachmentNames.Select(n => (EmailAttachment)new TestAttachment(n)).ToList();
            }

            public override string Id => "1";
            public override string From => "jan@example.com";
            public override string Subject => "Report: Q1/Q2";
            public override System.Collections.Generic.IEnumerable<EmailAttachment> Attachments { get; }
            protected override bool HasTextBody => true;
            protected override bool HasHtmlBody => false;
            protected override string BodyEncoding => "utf-8";
            protected override System.Threading.Tasks.Task SaveTextBody(string path) { File.WriteAllText(path, "body"); return System.Threading.Tasks.Task.CompletedTask; }
            protected override System.Threading.Tasks.Task SaveHtmlBody(string path) => throw new NotSupportedException();
        }

        /// <summary>
        /// Each attachment saves its own name as content.
        /// </summary>
        private class TestAttachment : EmailAttachment
        {
            public TestAttachment(string name) { Name = name; }
            public override string Name { get; }
            public override void Save(string path) => File.WriteAllText(path, Name);
        }

        [Fact]
        public async System.Threading.Tasks.Task MailAttachmentsMatchingAnIgnoredPatternAreNotSavedAndNotCounted()
        {
            using (var folder = new WorkingFolder())
            {
                // "*.P7S" is expected to match "smime.p7s" regardless of case. "logo?.png" matches
                // "logo1.png" but not "logo12.png". The metadata files are read back from
                // folder.Path.
                var options = new Options(new[] { "Imap", "h", "143", "False", "u", "p", "False", "False", "True", folder.Path, "10", "x", "*.P7S, logo?.png", "", "Tls12" });
                var message = new TestMessage(options, "smime.p7s", "logo1.png", "logo12.png", "a.pdf");

                Assert.True(await message.Save());

                var metadata = Directory.GetFiles(folder.Path, "*.ymm").Select(f => Newtonsoft.Json.JsonConvert.DeserializeObject<Metadata>(File.ReadAllText(f))).ToList();
                // Three metadata files remain: the body with a null FileName, which sorts first,
                // and the two kept attachments.
                Assert.Equal(new[] { null, "a.pdf", "logo12.png" }, metadata.Select(m => m.FileName).OrderBy(n => n, StringComparer.Ordinal));
                // The group count is 3: the body plus two attachments. Ignored attachments are not
                // counted.
                Assert.All(metadata, m => Assert.Equal(3, m.NumberOfDocumentsInGroup));
                // "Report: Q1/Q2" is expected to become "Report Q1Q2" in the body file's name.
                Assert.Single(Directory.GetFiles(folder.Path, "*-EmailBody-Report Q1Q2.txt"));
            }
        }
    }
}
