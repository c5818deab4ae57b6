/*
 * Locates a Ghostscript console executable from the versions registered under the local machine
 * registry. On a 64-bit OS the 64-bit view is searched first for gswin64c.exe. The 32-bit view,
 * with gswin32c.exe, is searched when that finds nothing usable. The result describes the newest
 * registered version if it is 9 or above; otherwise it reports Ghostscript as not installed.
 */
using Microsoft.Win32;
using NLog;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Converters
{
    /// <summary>
    /// Result of a lookup; Version and PathToExecutable are set only when Installed is true.
    /// </summary>
    public class GhostscriptInfo
    {
        public bool Installed;
        public string Version;
        public string PathToExecutable;
    }

    /// <summary>
    /// Encapsulates finding Ghostscript location in target machine.
    /// </summary>
    public class GhostScriptFinder
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Find highest installed version of Ghostscript.
        /// </summary>
        public static GhostscriptInfo Find()
        {
            GhostscriptInfo ghostscriptInfo = null;
            
            if (Environment.Is64BitOperatingSystem)
            {
                ghostscriptInfo = Find(RegistryView.Registry64, "gswin64c.exe", "64b");
            }

            if (ghostscriptInfo == null || !ghostscriptInfo.Installed)
            { 
                ghostscriptInfo = Find(RegistryView.Registry32, "gswin32c.exe", "32b");
            }

            return ghostscriptInfo;
        }

        /// <summary>
        /// Find highest installed version of Ghostscript.
        /// </summary>
        private static GhostscriptInfo Find(RegistryView registryView, string binaryFileName, string architecture)
        {
            logger.Debug($"Looking for installed {architecture} GhostScript versions.");

            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
            using var gsKey = baseKey.OpenSubKey("SOFTWARE\\GPL Ghostscript\\");
            // A missing key or a key without version subkeys counts as not installed.
            if (gsKey == null || gsKey.GetSubKeyNames().Length == 0)
            {
                logger.Debug($"No {architecture} GhostScript version found.");
                return new GhostscriptInfo() { Installed = false };
            }

            // Each subkey name is parsed as an invariant-culture number, and a name that is not a
            // number makes double.Parse throw. For example, subkeys 9.50 and 10.01 give 10.01,
            // which is formatted with two decimals to reopen its subkey.
            var numVersion = gsKey.GetSubKeyNames().Select(k => double.Parse(k, CultureInfo.InvariantCulture)).Max();
            var latestVersion = numVersion.ToString("F", CultureInfo.InvariantCulture);

            if (numVersion < 9)
            {
                logger.Debug($"{architecture} GhostScript version found [{latestVersion}], not using because mobile print needs version 9 or bigger.");
                return new GhostscriptInfo() { Installed = false };
            }

            using var versionDir = gsKey.OpenSubKey(latestVersion);
            // The executable is taken to be in the same directory as the registered GS_DLL path.
            var gsDllPath = versionDir.GetValue("GS_DLL", string.Empty).ToString();

            logger.Debug($"{architecture} GhostScript installation found. Using newest found version [{numVersion}].");

            return new GhostscriptInfo() { Installed = true, Version = latestVersion, PathToExecutable = Path.Combine(Path.GetDirectoryName(gsDllPath), binaryFileName) };
        }
    }
}
