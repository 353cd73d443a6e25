using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Globalization;

namespace Matrox.Extensions
{
    /// <summary>
    /// Extensions for manipulating colors
    /// </summary>
    public static class ColorExtensions
    {
        /// <summary>
        /// Get the color from a string "0xBBGGRR"
        /// </summary>
        /// <param name="colorString"></param>
        /// <returns></returns>
        public static Color FromBGRString(string colorString)
        {
            // Null is not accepted, because StartsWith throws on it. A value without the "0x"
            // prefix gives Transparent.
            if (string.Empty == colorString || !colorString.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
            {
                return Color.Transparent;
            }

            // Non-hex digits throw FormatException. Any byte above the lowest three is masked off,
            // so "0x0000FF" gives red (R=255).
            int colorNumber = int.Parse(colorString.Remove(0, 2), NumberStyles.HexNumber);
            var r = (colorNumber & 0xFF);
            var g = ((colorNumber & 0xFF00) >> 8);
            var b = ((colorNumber & 0xFF0000) >> 16);

            // The alpha value is always 255 here, so only a rejected string yields a transparent
            // colour.
            return Color.FromArgb(r, g, b);
        }

        /// <summary>
        /// Return a string "0xBBGGRR" representing the actual color
        /// </summary>
        public static string ToBGRString(this Color color)
        {
            // The "0x00" prefix pads the result to eight digits and drops alpha. For example, red
            // gives "0x000000FF".
            return "0x00" + color.B.ToString("X2") + color.G.ToString("X2") + color.R.ToString("X2");
        }

        /// <summary>
        /// Return a string "0xRRGGBB" representing the actual color
        /// </summary>
        public static string ToRGBString(this Color color)
        {
            // Red gives "0x00FF0000", and FromRGBString reads that back as red.
            return "0x00" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }

        /// <summary>
        /// Create a new color depending on a string "0xRRGGBB"
        /// </summary>
        public static Color FromRGBString(string colorString)
        {
            if (string.Empty == colorString || !colorString.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
            {
                return Color.Transparent;
            }

            int colorNumber     = int.Parse(colorString.Remove(0, 2), NumberStyles.HexNumber);
            var r               = (colorNumber >> 16) & 0xFF;
            var g               = (colorNumber >>  8) & 0xFF;
            var b               = (colorNumber >>  0) & 0xFF;

            return Color.FromArgb(r, g, b);
        }
    }
}
