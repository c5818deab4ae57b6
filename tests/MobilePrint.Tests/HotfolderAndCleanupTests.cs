/*
 * Exercises document intake and cleanup through the installers and configuration classes of the
 * program. Settings writes the service's config into a WorkingFolder and combines it with a fixed
 * licensed server map; ConversionTests uses it too. Sources wraps one folder source in
 * folderSources and resolves the IDocumentSource from DocumentSourceInstaller, which the tests
 * initialize, subscribe to and then start. The Cleaner test places files in Spool and in the
 * failed folder and calls Initialize and Finish directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Configuration;
using Contracts;
using Newtonsoft.Json;
using Xunit;

namespace MobilePrint.Tests
{
    /// <summary>Hotfolder intake as DocumentSourceInstaller builds it, and the Cleaner's handling of the spool and Failed folders.</summary>
    public class HotfolderAndCleanupTests
    {
        /// <summary>What the server's configuration map holds once Mobile Print is licensed and enabled.</summary>
        private class LicensedServerMap : IConfigurationProvider
        {
            /// <summary>
            /// A new map is returned on each call. Its mpsDefaultEncoding windows-1252 is the
            /// default that the text-encoding test in ConversionTests reads against.
            /// </summary>
            public Dictionary<string, string> GetConfiguration() => new Dictionary<string, string>
            {
                ["enableMobilePrintServer"] = "true", ["mpsIgnoreBody"] = "false", ["mpsCheckTimeout"] = "1000",
                ["mailSmtpEncryption"] = "NONE", ["mpsDefaultEncoding"] = "windows-1252"
            };
        }

        /// <summary>The service's settings as the program reads them: MobilePrint.exe.config (mps content given) and the server's map.</summary>
        internal static IConfiguration Settings(WorkingFolder folder, string mpsContent = "")
        {
            // The service settings are written into the working folder before Configuration reads
            // them through MpsConfiguration, alongside the fixed server map.
            folder.WriteServiceSettings("version=\"6\"", mpsContent, "127.0.0.1");
            return new Configuration.Configuration(new MpsConfiguration("MobilePrint.exe.config", "conf/controllerIPs.config"), new SafeQConfiguration(new LicensedServerMap()));
        }

        private static IDocumentSource Sources(WorkingFolder folder, string folderSource)
        {
            var container = new WindsorContainer();
            container.Register(Component.For<IConfiguration>().Instance(Settings(folder, $"<folderSources>{folderSource}</folderSources>")));
            container.Install(new DocumentSourceInstaller());
            return container.Resolve<IDocumentSource>();
        }

        [Fact]
        public void LocalHotfolderPublishesDocumentsFromTheSpoolOnceTheirMetadataIsThere()
        {
            using (var folder = new WorkingFolder())
            {
                var hot = folder.File("hot/a.pdf", "%PDF a");
                folder.File("hot/b.pdf", "%PDF b");
                folder.File("Spool/");
                var received = new BlockingCollection<DocumentToPrint>();
                using (var source = Sources(folder, $"<add host=\"localhost\" path=\"{Path.GetDirectoryName(hot)}\" downloadInterval=\"50\" />"))
                {
                    Assert.True(source.Initialize());
                    source.Documents.Subscribe(received.Add);
                    source.Start();
                    // The metadata for a is written only after Start, so the published document
                    // shows that metadata arriving later is picked up; b has none yet.
                    folder.File("hot/a.ymm", JsonConvert.SerializeObject(new Metadata { User = "alice", FileName = "Report.pdf", NumberOfDocumentsInGroup = 1 }));

                    Assert.True(received.TryTake(out var document, 10000));
                    // The file is moved from hot to Spool under its own name, while FileName comes
                    // from the metadata.
                    Assert.Equal(("alice", "Report.pdf", folder.File("Spool/a.pdf")), (document.Username, document.Metadata.FileName, document.FullFileName));
                    Assert.Equal("%PDF a", File.ReadAllText(document.FullFileName));
                    // Nothing more arrives within half a second, since b.pdf still has no
                    // metadata.
                    Assert.False(received.TryTake(out _, 500));
                    // Both a.pdf and a.ymm are gone from hot, and the MutualExclusion folder holds
                    // nothing once the pick-up ends.
                    Assert.Equal(new[] { "b.pdf" }, Directory.GetFiles(folder.File("hot")).Select(Path.GetFileName));
                    Assert.Empty(Directory.GetFiles(folder.File("hot/MutualExclusion")));

                    // Metadata still being written: the file waits in the hotfolder.
                    folder.File("hot/b.ymm", "");
                    Assert.False(received.TryTake(out _, 500));
                    // GetFiles guarantees no order, so the names are sorted before comparing.
                    Assert.Equal(new[] { "b.pdf", "b.ymm" }, Directory.GetFiles(folder.File("hot")).Select(Path.GetFileName).OrderBy(n => n));

                    // Metadata holding only User is enough for b to be published once the file is
                    // complete.
                    folder.File("hot/b.ymm", JsonConvert.SerializeObject(new Metadata { User = "bob" }));
                    Assert.True(received.TryTake(out document, 10000));
                    Assert.Equal(("bob", folder.File("Spool/b.pdf")), (document.Username, document.FullFileName));
                }
            }
        }

        /// <summary>
        /// The host fileserver cannot be reached from the test. Each row expects a false
        /// Initialize, a line with its own reason naming the host, and the common hotfolder
        /// initialization error line.
        /// </summary>
        [Theory]
        [InlineData("", "Unable to initalize hotfolder")]
        [InlineData("userName=\"print\" password=\"secret\"", "Could not initialize hotfolder")]
        public void SharePathFailsInitializationCleanly(string credentials, string reason)
        {
            using (var folder = new WorkingFolder())
            using (var log = new LogCapture())
            using (var source = Sources(folder, $"<add host=\"fileserver\" path=\"print\" {credentials} />"))
            {
                Assert.False(source.Initialize());
                Assert.Contains(log.Lines, l => l.Contains(reason) && l.Contains("fileserver"));
                Assert.Contains(log.Lines, l => l.Contains("fileserver") && l.Contains("hotfolder initialization error"));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CleanerMovesLeftoversAndFailedDocumentsAsideAndDeletesFinishedAndOldFailedFiles(bool printed)
        {
            using (var folder = new WorkingFolder())
            {
                folder.File("Spool/left.pdf", "left");
                var old = folder.File("Broken/old.pdf", "old");
                File.SetLastWriteTime(old, DateTime.Now.AddHours(-2));
                // The failed folder is set to Broken with maxAge 3600. old.pdf was backdated two
                // hours beforehand and is expected to be gone from Broken by the end.
                var cleaner = new Cleaner(Settings(folder, "<failedFiles folder=\"Broken\" maxAge=\"3600\" />"));

                // Initialize moves what is left in Spool into Broken.
                cleaner.Initialize();
                Assert.True(File.Exists(folder.File("Broken/left.pdf")));

                // The document is named like the working folder: only the spool files of that name are its own.
                var job = Path.GetFileName(folder.Path);
                // printed true gives a successful conversion with PrintResult true; false gives an
                // unsuccessful one with no print result.
                var original = new DocumentToPrint("alice", folder.File($"Spool/{job}.docx", "docx"), new Metadata());
                var converted = new DocumentToPrint("alice", folder.File($"Spool/{job}.pdf", "pdf"), new Metadata(),
                    printed ? ConversionResult.Success : ConversionResult.Unsuccesfull, "", original) { PrintResult = printed ? true : (bool?)null };
                folder.File("Spool/other.txt", "other");

                cleaner.Finish(converted);

                // In both cases the job's two spool files leave Spool while other.txt stays. When
                // printed they are deleted; otherwise they join left.pdf in Broken.
                Assert.Equal(new[] { "other.txt" }, Directory.GetFiles(folder.File("Spool")).Select(Path.GetFileName));
                Assert.Equal(printed ? new[] { "left.pdf" } : new[] { "left.pdf", job + ".docx", job + ".pdf" },
                    Directory.GetFiles(folder.File("Broken")).Select(Path.GetFileName).OrderBy(n => n));
            }
        }
    }
}
