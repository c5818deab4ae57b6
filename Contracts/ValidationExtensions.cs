using System.Linq;
using System.Text.RegularExpressions;

namespace Contracts
{
    public static class ValidationExtensions
    {
        /// <summary>
        /// Characters Windows forbids in a file name, listed here because the runtime's own list
        /// depends on the platform it runs on.
        /// </summary>
        private static readonly char[] invalidFileNameChars = "<>:\"/\\|?*".Concat(Enumerable.Range(0, 32).Select(i => (char)i)).ToArray();

        /// <summary>
        /// Removes the forbidden characters; null stays null, since metadata may carry no file name.
        /// </summary>
        public static string GetValidFileName(this string fileName)
        {
            return fileName == null ? null : new string(fileName.Where(c => !invalidFileNameChars.Contains(c)).ToArray());
        }

        /// <summary>
        /// The pattern is a file name that may hold '*' and '?' wildcards, e.g. "*.png" or
        /// "image?.jpg"; case is ignored.
        /// </summary>
        public static bool IsMatchingFilePattern(this string fileName, string pattern)
        {
            var regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(fileName, regex, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// One address such as "jan@example.com"; null, empty or malformed text is not valid.
        /// </summary>
        public static bool IsValidEmailAddress(this string address)
        {
            return !string.IsNullOrEmpty(address) && Regex.IsMatch(address, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }
    }
}
