using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NLog;
using NLog.Targets;
using ServerStandIn;
using Xunit;

// Tests change the working folder and the process-wide log configuration, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MobilePrint.Tests
{
    /// <summary>
    /// A temporary folder that is made the working folder (the service reads its settings from
    /// there) and is removed again on dispose.
    /// </summary>
    public sealed class WorkingFolder : IDisposable
    {
        private readonly string previous = Environment.CurrentDirectory;
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mps-test-" + Guid.NewGuid().ToString("N"));

        public WorkingFolder()
        {
            Directory.CreateDirectory(Path);
            Environment.CurrentDirectory = Path;
        }

        public string File(string relativePath, string content = null)
        {
            var full = System.IO.Path.Combine(Path, relativePath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            if (content != null)
                System.IO.File.WriteAllText(full, content);
            return full;
        }

        /// <summary>Writes MobilePrint.exe.config with the given attributes and inner XML of the mps section.</summary>
        public void WriteServiceSettings(string mpsAttributes, string mpsContent = "", params string[] controllerHosts)
        {
            File("MobilePrint.exe.config",
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><configSections>" +
                "<section name=\"mps\" type=\"Configuration.MpsConfigurationElement, Configuration\" /></configSections>" +
                $"<mps {mpsAttributes}>{mpsContent}</mps></configuration>");
            File("conf/controllerIPs.config", "[" + string.Join(",", controllerHosts.Select(h => $"\"{h}\"")) + "]");
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previous;
            try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Collects what the program logs while it is alive.</summary>
    public sealed class LogCapture : IDisposable
    {
        private readonly MemoryTarget target = new MemoryTarget { Layout = "${level:uppercase=true} ${message} ${exception}" };

        public LogCapture()
        {
            var config = new NLog.Config.LoggingConfiguration();
            config.AddRuleForAllLevels(target);
            LogManager.Configuration = config;
        }

        /// <summary>
        /// Enumerated rather than copied: the target's list holds its lock while it is enumerated, but a
        /// copy sized by an earlier count fails when the program logs a line in between.
        /// </summary>
        public IList<string> Lines
        {
            get
            {
                var lines = new List<string>();
                foreach (var line in target.Logs)
                    lines.Add(line);
                return lines;
            }
        }

        public bool Contains(string text) => Lines.Any(l => l.Contains(text));

        public void Dispose() => LogManager.Configuration = null;
    }

    public static class Net
    {
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool WaitUntil(Func<bool> condition, int milliseconds = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>The server stand-in on free ports, with the given users (login, email) and configuration map.</summary>
        public static StandIn StartStandIn(string jobsFolder, Dictionary<string, string> configuration, params (string login, string email)[] users)
        {
            var standIn = new StandIn(new StandInData
            {
                ControllerPort = FreePort(),
                SpoolerHttpPort = FreePort(),
                WebPort = FreePort(),
                PrintPort = FreePort(),
                JobsFolder = jobsFolder,
                Configuration = configuration,
                Users = users.Select(u => new StandInData.User { Login = u.login, Email = u.email }).ToList()
            });
            standIn.Start();
            return standIn;
        }
    }
}
