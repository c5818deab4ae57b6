using System.Collections.Generic;

namespace Configuration
{
    /// <summary>
    /// Holds the forced black-and-white and duplex finishing flags.
    /// </summary>
    public class FinishingSettings
    {
        public bool ForceBw { get; private set; }
        public bool ForceDuplex { get; private set; }

        public FinishingSettings(bool forceBw, bool forceDuplex)
        {
            ForceBw = forceBw;
            ForceDuplex = forceDuplex;
        }

        /// <summary>
        /// Each flag stays false when its key is missing or when its value does not parse as true
        /// or false; bool.TryParse ignores case.
        /// </summary>
        public FinishingSettings(Dictionary<string, string> properties)
        {
            bool forceBw;
            if (properties.ContainsKey(keyBw) && bool.TryParse(properties[keyBw], out forceBw))
                ForceBw = forceBw;

            bool forceDuplex;
            if (properties.ContainsKey(keyDuplex) && bool.TryParse(properties[keyDuplex], out forceDuplex))
                ForceDuplex = forceDuplex;
        }

        private const string keyBw = "mpsFinishingBW";
        private const string keyDuplex = "mpsFinishingDuplex";
    }
}
