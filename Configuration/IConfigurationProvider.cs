/*
 * Supplies raw configuration as string pairs; SafeQConfiguration treats a null result as
 * unavailable.
 */
using System.Collections.Generic;

namespace Configuration
{
    public interface IConfigurationProvider
    {
        Dictionary<string, string> GetConfiguration();
    }
}
