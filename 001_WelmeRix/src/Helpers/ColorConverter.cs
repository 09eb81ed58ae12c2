/*
 * Converts a hue in degrees plus saturation and value fractions into an opaque WPF color, using
 * the sector-based HSV-to-RGB formula.
 */
using System;
using System.Windows.Media;

namespace WelmeRix.Helpers
{
    internal static class ColorConverter
    {
        public static Color ColorFromHSV(double hue, double saturation, double value)
        {
            // Picks one of six 60-degree hue sectors; for example, hue 90 gives hi 1 and f 0.5, so
            // red takes q and green takes v.
            int hi = Convert.ToInt32(Math.Floor(hue / 60)) % 6;
            double f = hue / 60 - Math.Floor(hue / 60);

            value = value * 255;
            byte v = (byte)Convert.ToInt32(value);
            byte p = (byte)Convert.ToInt32(value * (1 - saturation));
            byte q = (byte)Convert.ToInt32(value * (1 - f * saturation));
            byte t = (byte)Convert.ToInt32(value * (1 - (1 - f) * saturation));

            if (hi == 0)
                return Color.FromArgb(255, v, t, p);
            if (hi == 1)
                return Color.FromArgb(255, q, v, p);
            if (hi == 2)
                return Color.FromArgb(255, p, v, t);
            if (hi == 3)
                return Color.FromArgb(255, p, q, v);
            if (hi == 4)
                return Color.FromArgb(255, t, p, v);
            return Color.FromArgb(255, v, p, q);
        }
    }
}
