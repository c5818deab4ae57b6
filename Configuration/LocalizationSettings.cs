/*
 * Language pair in which a null or empty value falls back to en.
 */
namespace Configuration
{
    public class LocalizationSettings
    {
        public string Language { get; }
        public string DefaultLanguage { get; }

        public LocalizationSettings(string language, string defaultLanguage)
        {
            Language = string.IsNullOrEmpty(language) ? "en" : language;
            DefaultLanguage = string.IsNullOrEmpty(defaultLanguage) ? "en" : defaultLanguage;
        }

        /// <summary>
        /// Used in log output, for example Language [de], Default language [en].
        /// </summary>
        public override string ToString()
        {
            return $"Language [{Language}], Default language [{DefaultLanguage}]";
        }
    }
}
