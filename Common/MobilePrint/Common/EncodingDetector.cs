/*
 * Guesses a file's text encoding by feeding its bytes to Ude's CharsetDetector. The guess is kept
 * only when its confidence is above 0.8 and .NET recognizes the charset name. Otherwise the
 * configured default encoding is returned.
 */
using Configuration;
using Contracts;
using System;
using System.IO;
using System.Security;
using System.Text;
using Ude;

namespace MobilePrint.Common
{
    public class EncodingDetector : IEncodingDetector
    {
        private readonly IConfiguration configuration;

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public EncodingDetector(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public Encoding Detect(string file)
        {
            using (var fs = File.OpenRead(file))
            {
                var detector = new CharsetDetector();
                detector.Feed(fs);
                detector.DataEnd();
                // The comparison is strict, so a confidence of exactly 0.8 still falls back to the
                // default.
                if (detector.Charset != null && detector.Confidence > 0.8)
                {
                    try
                    {
                        // GetEncoding throws ArgumentException for charset names .NET does not
                        // know, and the catch turns that into the default.
                        return Encoding.GetEncoding(detector.Charset);
                    }
                    catch (ArgumentException ex)
                    {
                        logger.Debug(ex, "Encoding detected, but has problematic name: {0}.", detector.Charset);
                        return configuration.DefaultEncoding;
                    }
                }

                logger.Debug("Encoding not detected, using default.");
                return configuration.DefaultEncoding;
            }
        }
    }
}
