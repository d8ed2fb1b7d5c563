/*
 * Turns byte counts, time spans and millisecond values into short display strings, using pt-BR
 * number formatting so decimals show a comma.
 */
using System;
using System.Globalization;

namespace Cylelix.Core
{
    public static class Format
    {
        public static string Bytes(long b)
        {
            if (b < 1024) return b + " B";
            string[] u = { "B", "KB", "MB", "GB", "TB" };
            double v = b; int i = 0;
            // Division stops at TB. For example, 1536 becomes 1.5 and prints "1,5 KB", while
            // 150000 becomes 146.48 and, being at least 100, prints "146 KB".
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            return v.ToString(v >= 100 ? "0" : "0.0", CultureInfo.GetCultureInfo("pt-BR")) + " " + u[i];
        }

        public static string Duration(TimeSpan t)
        {
            if (t.TotalDays >= 1) return string.Format("{0}d {1}h {2}min", (int)t.TotalDays, t.Hours, t.Minutes);
            if (t.TotalHours >= 1) return string.Format("{0}h {1}min", t.Hours, t.Minutes);
            return string.Format("{0}min", t.Minutes);
        }

        public static string Seconds(double ms)
        {
            return (ms / 1000.0).ToString("0.0", CultureInfo.GetCultureInfo("pt-BR")) + " s";
        }
    }
}
