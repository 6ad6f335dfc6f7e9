using System;
using System.Globalization;

namespace LanmeLio.Kit
{
    /// <summary>
    /// Figures for display, in invariant culture. Sizes under 100 of their unit keep one decimal
    /// (a trailing ".0" is dropped): "23.6 GB", "1.5 TB", "512 GB".
    /// </summary>
    internal static class Fmt
    {
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>Decimal units, as drives are sold: 512110190592 gives "512 GB".</summary>
        public static string Bytes(long bytes)
        {
            return Scaled(bytes, 1000);
        }

        /// <summary>Binary units, as RAM is sold: 17179869184 gives "16 GB".</summary>
        public static string Memory(long bytes)
        {
            return Scaled(bytes, 1024);
        }

        private static string Scaled(long bytes, double step)
        {
            double v = bytes;
            int i = 0;
            while (Math.Abs(v) >= step && i < Units.Length - 1)
            {
                v /= step;
                i++;
            }
            return v.ToString(Math.Abs(v) < 100 ? "0.#" : "0", C) + " " + Units[i];
        }

        /// <summary>"1 core", "4 cores".</summary>
        public static string Plural(int n, string one, string many)
        {
            return n.ToString(C) + " " + (n == 1 ? one : many);
        }

        public static string WattHours(double wh)
        {
            return wh.ToString("0.#", C) + " Wh";
        }

        /// <summary>Number, one space, unit ("12.5 W"): callers split the two at the space.</summary>
        public static string Watts(double w)
        {
            return w.ToString("0.0", C) + " W";
        }

        public static string Celsius(double c)
        {
            return c.ToString("0", C) + " °C";
        }

        /// <summary>At most <paramref name="max"/> characters, the last one an ellipsis when cut.</summary>
        public static string Short(string s, int max)
        {
            if (s == null || s.Length <= max) return s;
            return s.Substring(0, Math.Max(0, max - 1)) + "…";
        }
    }
}
