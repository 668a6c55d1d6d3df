/*
 * Converts System.Drawing colors to hex strings and WPF colors, and lightens or darkens them by
 * scaling each RGB channel. Hex gives #RRGGBB and appends alpha only for non-opaque colors, as
 * #RRGGBBAA.
 */
using System;
using System.Drawing;

namespace WellaVik.Utils
{
    public static class ColorUtils
    {
        private const double BRIGHTNESS_STEP = 0.07;

        private static int MultiplyColorComponent(int value, double term)
        {
            var result = (int) Math.Round(value * term);

            if (result < 0)
                return 0;

            if (result > 255)
                return 255;

            return result;
        }

        public static string Hex(Color color)
        {
            var colorStr = $"#{color.R:X2}{color.G:X2}{color.B:X2}";

            if (color.A != 255)
                return $"{colorStr}{color.A:X2}";

            return colorStr;
        }

        public static Color Brighter(this Color color, int times = 1)
        {
            // Each step is 7 percent. With times 2 the factor is 1.14, so 200 becomes 228. Darker
            // with times 1 gives 0.93, so 200 becomes 186. Channels are clamped to 0..255, and the
            // result is opaque because FromArgb(r, g, b) drops the alpha.
            var percentage = 1 + (BRIGHTNESS_STEP * times);

            var r = MultiplyColorComponent(color.R, percentage);
            var g = MultiplyColorComponent(color.G, percentage);
            var b = MultiplyColorComponent(color.B, percentage);

            return Color.FromArgb(r, g, b);
        }

        public static Color Darker(this Color color, int times = 1)
        {
            return Brighter(color, -times);
        }

        public static System.Windows.Media.Color ToMediaColor(this Color color)
        {
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
