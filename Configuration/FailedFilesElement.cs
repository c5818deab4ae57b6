/*
 * Reads the failed-files folder and the maxAge attribute, and declares no default value for
 * either.
 */
using System.Configuration;

namespace Configuration
{
    internal class FailedFilesElement : ConfigurationElement
    {
        [ConfigurationProperty("folder")]
        public string Folder => (string)this["folder"];

        [ConfigurationProperty("maxAge")]
        public int? MaxAge => (int?)this["maxAge"];
    }
}
