/*
 * Maps file extensions to queues of converter names, together with the converter names in use and
 * the string options.
 */
using System.Collections.Generic;

namespace Contracts
{
    public interface IConversionConfiguration
    {
        HashSet<string> ConverterNames { get; }
        Dictionary<string, Queue<string>> ExtensionConverters { get; }
        Dictionary<string, string> Options { get; }
    }
}
