/*
 * Lets Encoding.GetEncoding turn the name "Unicode (UTF-8)" into UTF-8 once this provider is
 * registered. The code-page table starts empty and nothing here fills it, so lookups by number
 * return null.
 */
using System.Collections.Generic;
using System.Text;

namespace Common
{
    public class AdditionalEncodingProvider : EncodingProvider
    {
        private readonly Dictionary<int, Encoding> encodingsByCodepage = new Dictionary<int, Encoding>();
        /// <summary>
        /// Names must match exactly, including case, because the default string comparer is used.
        /// </summary>
        private readonly Dictionary<string, Encoding> encodingsByName = new Dictionary<string, Encoding> { { "Unicode (UTF-8)", Encoding.UTF8 } };

        public override Encoding GetEncoding(string name)
        {
            if (!encodingsByName.ContainsKey(name))
            {
                return null;
            }

            return encodingsByName[name];
        }

        public override Encoding GetEncoding(int codepage)
        {
            if (!encodingsByCodepage.ContainsKey(codepage))
            {
                return null;
            }

            return encodingsByCodepage[codepage];
        }
    }
}
