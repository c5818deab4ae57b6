/*
 * Holds the job name prefix and the anonymous-print switch, either given directly or read from a
 * property dictionary.
 */
using System.Collections.Generic;

namespace Configuration
{
    public class JobSettings
    {
        private const string keyPrefix = "mpsJobPrefix";
        private const string keyEnableAnonymous = "enableAnonymousMobilePrint";

        public string Prefix { get; private set; }
        public bool EnableAnonymous { get; private set; }

        public JobSettings(string prefix, bool enableAnonymous)
        {
            Prefix = prefix;
            EnableAnonymous = enableAnonymous;
        }

        /// <summary>
        /// Prefix stays null when its key is absent. EnableAnonymous stays false when its key is
        /// missing or its value does not parse as a boolean.
        /// </summary>
        public JobSettings(Dictionary<string,string> properties)
        {
            if (properties.ContainsKey(keyPrefix))
                Prefix = properties[keyPrefix];

            bool enableAnonymous;
            if (properties.ContainsKey(keyEnableAnonymous) && bool.TryParse(properties[keyEnableAnonymous], out enableAnonymous))
                EnableAnonymous = enableAnonymous;
        }
    }
}
