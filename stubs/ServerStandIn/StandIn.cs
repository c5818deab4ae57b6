// Stand-in for the print-management server: starts and stops its listeners (Ymq controller, HTTP
// spooler and web servlets, version-5 line protocol) and holds what they share: the users, the
// configuration as clients get it (licence always refused), and the jobs folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;

namespace ServerStandIn
{
    public class StandIn : IDisposable
    {
        public const string NoConfigurationMessage = "No configuration for MPS found";
        private const string keyIsEnabled = "enableMobilePrintServer";

        private readonly List<IDisposable> listeners = new List<IDisposable>();
        private readonly object sync = new object();

        public StandInData Data { get; }
        public IPAddress Address { get; }

        /// <summary>Full path of the folder that received jobs are written to.</summary>
        public string JobsFolder { get; }

        /// <summary>One line for every request handled.</summary>
        public event Action<string> RequestHandled;

        /// <param name="data">What to serve.</param>
        /// <param name="baseFolder">Folder a relative jobs folder is taken from; the current folder when null.</param>
        public StandIn(StandInData data, string baseFolder = null)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
            Address = IPAddress.Parse(string.IsNullOrEmpty(data.Address) ? "127.0.0.1" : data.Address);
            if (!IPAddress.IsLoopback(Address))
            {
                throw new ArgumentException($"The stand-in listens on loopback addresses only, not [{Address}].");
            }

            var jobs = string.IsNullOrEmpty(data.JobsFolder) ? "jobs" : data.JobsFolder;
            JobsFolder = Path.GetFullPath(Path.Combine(baseFolder ?? Directory.GetCurrentDirectory(), jobs));
        }

        public static StandIn FromJson(string json, string baseFolder = null)
        {
            return new StandIn(JsonConvert.DeserializeObject<StandInData>(json), baseFolder);
        }

        public static StandIn FromFile(string path)
        {
            var fullPath = Path.GetFullPath(path);
            return FromJson(File.ReadAllText(fullPath), Path.GetDirectoryName(fullPath));
        }

        public void Start()
        {
            lock (sync)
            {
                if (listeners.Count > 0)
                {
                    throw new InvalidOperationException("The stand-in is already running.");
                }

                Directory.CreateDirectory(JobsFolder);
                try
                {
                    if (Data.ControllerPort > 0)
                    {
                        listeners.Add(new ControllerListener(this, Data.ControllerPort));
                    }

                    if (Data.SpoolerHttpPort > 0 || Data.WebPort > 0)
                    {
                        listeners.Add(new HttpServer(this, Data.SpoolerHttpPort, Data.WebPort));
                    }

                    if (Data.PrintPort > 0)
                    {
                        listeners.Add(new PrintProtocolListener(this, Data.PrintPort));
                    }
                }
                catch
                {
                    StopListeners();
                    throw;
                }
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                StopListeners();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>The configuration map as clients get it, or null when there is none.</summary>
        internal Dictionary<string, string> GetConfiguration()
        {
            if (Data.Configuration == null)
            {
                return null;
            }

            var map = new Dictionary<string, string>(Data.Configuration);
            // The licence answer always refuses.
            map[keyIsEnabled] = "false";
            return map;
        }

        internal List<string> GetRoamingControllers()
        {
            return Data.RoamingControllers?.ToList() ?? new List<string> { Address.ToString() };
        }

        internal bool UserExists(string login)
        {
            return !string.IsNullOrEmpty(login) && Users().Any(u => string.Equals(u.Login, login, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Logins of the users with this e-mail address (case-insensitive).</summary>
        internal List<string> FindLoginsByEmail(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return new List<string>();
            }

            return Users().Where(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)).Select(u => u.Login).ToList();
        }

        /// <summary>Writes &lt;jobs&gt;/&lt;id&gt;.pdf and &lt;jobs&gt;/&lt;id&gt;.json.</summary>
        internal void SaveJob(Guid id, byte[] document, string jobInfoJson)
        {
            Directory.CreateDirectory(JobsFolder);
            File.WriteAllBytes(Path.Combine(JobsFolder, id + ".pdf"), document);
            File.WriteAllText(Path.Combine(JobsFolder, id + ".json"), jobInfoJson);
        }

        internal void Log(string line)
        {
            try
            {
                RequestHandled?.Invoke(line);
            }
            catch (Exception)
            {
                // A failing log handler does not break the request.
            }
        }

        private IEnumerable<StandInData.User> Users()
        {
            return (Data.Users ?? new List<StandInData.User>()).Where(u => u != null);
        }

        private void StopListeners()
        {
            foreach (var listener in listeners)
            {
                listener.Dispose();
            }

            listeners.Clear();
        }
    }
}
