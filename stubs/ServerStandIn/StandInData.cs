// Stand-in for the print-management server: the data it serves (bind address, ports, users, the
// configuration map, the roaming controller list, the jobs folder), as read from its JSON file.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ServerStandIn
{
    public class StandInData
    {
        /// <summary>Loopback address to listen on.</summary>
        [JsonProperty("address")]
        public string Address { get; set; } = "127.0.0.1";

        /// <summary>Ymq port (Controller). 0 leaves that part off; so for every port.</summary>
        [JsonProperty("controllerPort")]
        public int ControllerPort { get; set; }

        /// <summary>HTTP port of the spooler (/ping, /ReceiveJob).</summary>
        [JsonProperty("spoolerHttpPort")]
        public int SpoolerHttpPort { get; set; }

        /// <summary>HTTP port of the version-5 web servlets.</summary>
        [JsonProperty("webPort")]
        public int WebPort { get; set; }

        /// <summary>TCP port of the version-5 line protocol.</summary>
        [JsonProperty("printPort")]
        public int PrintPort { get; set; }

        /// <summary>Where received jobs are stored; a relative path is taken from the data file's folder.</summary>
        [JsonProperty("jobsFolder")]
        public string JobsFolder { get; set; } = "jobs";

        [JsonProperty("users")]
        public List<User> Users { get; set; } = new List<User>();

        /// <summary>The configuration map; null answers "No configuration for MPS found".</summary>
        [JsonProperty("configuration")]
        public Dictionary<string, string> Configuration { get; set; }

        /// <summary>Hosts of the near roaming group; when absent, the bind address alone.</summary>
        [JsonProperty("roamingControllers")]
        public List<string> RoamingControllers { get; set; }

        public class User
        {
            [JsonProperty("login")]
            public string Login { get; set; }

            [JsonProperty("email")]
            public string Email { get; set; }
        }
    }
}
