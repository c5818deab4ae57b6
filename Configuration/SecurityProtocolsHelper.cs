/*
 * Converts a text list of SecurityProtocolType names into combined flags, dropping unknown names
 * and using Tls|Tls11|Tls12 when no name matches.
 */
using System;
using System.Linq;
using System.Net;

namespace Configuration
{
    public static class SecurityProtocolsHelper
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public static SecurityProtocolType Parse(string value)
        {
            SecurityProtocolType protocol;

            // Enum.TryParse already accepts comma-separated names, so "Tls, Tls11, Tls12" succeeds
            // here; a single unknown name makes it fail.
            if (Enum.TryParse(value, true, out protocol))
            {
                logger.Debug($"Security protocols parsed as [{protocol}].");
                return protocol;
            }

            var enumNames = Enum.GetNames(typeof(SecurityProtocolType)).Select(e => e.ToLowerInvariant());
            // Keeps only the known names, so "Tls12, Foo" keeps tls12; value must not be null,
            // because Split would throw.
            var existingSecurityProtocols = value
                .Split(',')
                .Select(s => s.Trim().ToLowerInvariant())
                .Where(s => enumNames.Contains(s));

            if (!existingSecurityProtocols.Any())
            {
                protocol = Default;
                logger.Warn($"Security protocols value [{value}] not match any of security protocols, using [{protocol}].");
                return protocol;
            }

            foreach (var securityProtocol in existingSecurityProtocols)
                protocol |= (SecurityProtocolType)Enum.Parse(typeof(SecurityProtocolType), securityProtocol, true);

            logger.Warn($"Security protocols value [{value}] is partially corrupted, using parsed value [{protocol}].");

            return protocol;
        }

        public static SecurityProtocolType Default => SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
    }
}
