/*
 * Reads the language and default attributes from a localization config element.
 */
using System.Configuration;

namespace Configuration
{
    internal class LocalizationElement : ConfigurationElement
    {
        [ConfigurationProperty("language")]
        public string Language => (string)this["language"];

        [ConfigurationProperty("default")]
        public string DefaultLanguage => (string)this["default"];
    }
}
