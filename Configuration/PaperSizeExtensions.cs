using System.Collections.Generic;

namespace Configuration
{
    public static class PaperSizeExtensions
    {
        /// <summary>
        /// Each entry is width then height in inches for portrait orientation; landscape swaps the
        /// two indices.
        /// </summary>
        private static readonly Dictionary<PaperSize, float[]> paperSizesInInches = new Dictionary<PaperSize, float[]>
        {
            { PaperSize.A4, new[] { 8.267f, 11.692f } },
            { PaperSize.A3, new[] { 11.692f, 16.535f } },
            { PaperSize.Letter, new[] { 8.5f, 11f } },
            { PaperSize.Ledger, new[] { 11f, 17f } }
        };

        /// <summary>
        /// Gets a value representing the width of the print-area
        /// </summary>
        /// <param name="paperSize">the paper size</param>
        /// <param name="dpi">the DPI to use for width measurement</param>
        /// <param name="isLandscape">set to true, if print-paper is in landscape orientation</param>
        /// <returns>the width</returns>
        /// <example>
        /// GetWidth(PaperSize.A4, 72, false) --> 72 * 8.267 (of inch A4 via [8.267, 11.692])
        /// </example>
        /// <example>
        /// GetWidth(PaperSize.A3, 72, true) --> 72 * 16.535 (of inch A3 via [11.692, 16.535])
        /// </example>
        public static float GetWidth(this PaperSize paperSize, float dpi, bool isLandscape = false)
        {
            // in inch x dpi
            // sample: 8.27inch * 72 dpi = xy pt
            return paperSizesInInches[paperSize][isLandscape ? 1 : 0] * dpi;
        }

        /// <summary>
        /// Gets a value representing the height of the print-area
        /// </summary>
        /// <param name="paperSize">the paper size</param>
        /// <param name="dpi">the DPI to use for height measurement</param>
        /// <param name="isLandscape">set to true, if print-paper is in landscape orientation</param>
        /// <returns>the height</returns>
        /// <example>
        /// GetHeight(PaperSize.A4, 72, false) --> 72 * 11.692 (of inch A4 via [8.267, 11.692])
        /// </example>
        /// <example>
        /// GetHeight(PaperSize.A3, 72, true) --> 72 * 11.692 (of inch A3 via [11.692, 16.535])
        /// </example>
        public static float GetHeight(this PaperSize paperSize, float dpi, bool isLandscape = false)
        {
            // in inch x dpi
            // sample: 11.69inch * 72 dpi = xy pt
            return paperSizesInInches[paperSize][isLandscape ? 0 : 1] * dpi;
        }
    }
}
