/*
 * Holds a table of GPUs with performance scores, sorted from highest to lowest, and matches the
 * adapter names Windows reports against it. Match normalizes both sides by lowercasing, removing
 * vendor words and removing everything that is not a letter or digit. It accepts an exact match or
 * a match followed only by a memory size, and prefers the longest table name. If nothing matches,
 * it compares against table names with their size removed. Rank is the 1-based position in the
 * sorted list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cylelix.Core
{
    /// <summary>
    /// Short removes the brand words for display, so "GeForce RTX 4060" becomes "RTX 4060".
    /// </summary>
    public sealed class Gpu { public string Name, Brand; public int Score; public string Short => Name.Replace("GeForce ", "").Replace("Radeon ", "").Replace("Intel ", ""); }

    public static class GpuData
    {
        private static IEnumerable<Gpu> Build()
        {
            Func<string, string, int, Gpu> g = (b, n, s) => new Gpu { Brand = b, Name = n, Score = s };
            return new[]
            {
                g("NVIDIA", "GeForce RTX 5090",345),g("NVIDIA", "GeForce RTX 4090",275),g("NVIDIA", "GeForce RTX 5080",228),g("NVIDIA", "GeForce RTX 4080 Super",215),g("NVIDIA", "GeForce RTX 4080",210),g("NVIDIA", "GeForce RTX 5070 Ti",200),g("NVIDIA", "GeForce RTX 4070 Ti Super",188),
                g("NVIDIA", "GeForce RTX 4070 Ti",172),g("NVIDIA", "GeForce RTX 3090 Ti",168),g("NVIDIA", "GeForce RTX 5070",165),g("NVIDIA", "GeForce RTX 4070 Super",160),g("NVIDIA", "GeForce RTX 3090",155),g("NVIDIA", "GeForce RTX 3080 Ti",150),g("NVIDIA", "GeForce RTX 3080",140),g("NVIDIA", "GeForce RTX 4070",135),
                g("NVIDIA", "GeForce RTX 5060 Ti",128),g("NVIDIA", "GeForce RTX 3070 Ti",122),g("NVIDIA", "GeForce RTX 4060 Ti",120),g("NVIDIA", "GeForce RTX 5060",118),g("NVIDIA", "GeForce RTX 3070",115),g("NVIDIA", "GeForce RTX 2080 Ti",112),g("NVIDIA", "GeForce RTX 3060 Ti",105),g("NVIDIA", "GeForce RTX 4060",100),
                g("NVIDIA", "GeForce RTX 2080 Super",98),g("NVIDIA", "GeForce RTX 2080",94),g("NVIDIA", "GeForce RTX 2070 Super",88),g("NVIDIA", "GeForce RTX 3060",82),g("NVIDIA", "GeForce RTX 2070",80),g("NVIDIA", "GeForce GTX 1080 Ti",78),g("NVIDIA", "GeForce RTX 2060 Super",76),
                g("NVIDIA", "GeForce RTX 2060",68),g("NVIDIA", "GeForce GTX 1080",62),g("NVIDIA", "GeForce GTX 1070 Ti",58),g("NVIDIA", "GeForce GTX 1660 Ti",56),g("NVIDIA", "GeForce GTX 1660 Super",55),g("NVIDIA", "GeForce RTX 3050",52),g("NVIDIA", "GeForce GTX 1070",52),
                g("NVIDIA", "GeForce GTX 1660",50),g("NVIDIA", "GeForce GTX 1650 Super",42),g("NVIDIA", "GeForce GTX 1060 6GB",40),g("NVIDIA", "GeForce GTX 1060 3GB",37),g("NVIDIA", "GeForce GTX 970",33),g("NVIDIA", "GeForce GTX 1650",32),g("NVIDIA", "GeForce GTX 1050 Ti",24),
                g("NVIDIA", "GeForce GTX 1050",19),g("NVIDIA", "GeForce GT 1030",10),
				
                g("AMD", "Radeon RX 7900 XTX",215),g("AMD", "Radeon RX 9070 XT",200),g("AMD", "Radeon RX 7900 XT",185),g("AMD", "Radeon RX 9070",180),g("AMD", "Radeon RX 7900 GRE",160),g("AMD", "Radeon RX 6950 XT",150),g("AMD", "Radeon RX 7800 XT",150),
                g("AMD", "Radeon RX 6900 XT",142),g("AMD", "Radeon RX 6800 XT",136),g("AMD", "Radeon RX 7700 XT",128),g("AMD", "Radeon RX 6800",120),g("AMD", "Radeon RX 9060 XT",120),g("AMD", "Radeon RX 6750 XT",108),g("AMD", "Radeon RX 6700 XT",103),
                g("AMD", "Radeon RX 7600 XT",96),g("AMD", "Radeon RX 7600",92),g("AMD", "Radeon RX 6650 XT",92),g("AMD", "Radeon RX 6600 XT",88),g("AMD", "Radeon RX 5700 XT",82),g("AMD", "Radeon RX 6600",76),g("AMD", "Radeon RX 5700",74),
                g("AMD", "Radeon RX 5600 XT",66),g("AMD", "Radeon RX Vega 64",58),g("AMD", "Radeon RX Vega 56",52),g("AMD", "Radeon RX 5500 XT",45),g("AMD", "Radeon RX 590",44),g("AMD", "Radeon RX 580",40),g("AMD", "Radeon RX 6500 XT",38),
                g("AMD", "Radeon RX 570",35),g("AMD", "Radeon 780M (integrada)",28),g("AMD", "Radeon Vega 8 (integrada)",10),
				
                g("Intel", "Intel Arc B580",108),g("Intel", "Intel Arc B570",95),g("Intel", "Intel Arc A770",92),g("Intel", "Intel Arc A750",86),g("Intel", "Intel Arc A580",75),g("Intel", "Intel Arc A380",30),
                g("Intel", "Intel Iris Xe (integrada)",9),g("Intel", "Intel UHD 630 (integrada)",5)
            };
        }

        /// <summary>
        /// OrderByDescending is stable, so equal scores keep the table's order. For example, RTX
        /// 3050 stays ahead of GTX 1070 at 52, which affects Rank and ties in Match.
        /// </summary>
        public static readonly List<Gpu> All = Build().OrderByDescending(g => g.Score).ToList();

        /// <summary>
        /// The words are removed as substrings anywhere. For example, "NVIDIA GeForce RTX 4060
        /// Laptop GPU" becomes "rtx4060". "intel" is kept, so "Intel Arc A770" becomes
        /// "intelarca770".
        /// </summary>
        private static string Norm(string s)
        {
            string t = (s ?? "").ToLowerInvariant()
                .Replace("nvidia", "").Replace("geforce", "").Replace("amd", "").Replace("radeon", "")
                .Replace("graphics", "").Replace("(tm)", "").Replace("(r)", "").Replace("integrada", "").Replace("laptop gpu", "");
            return System.Text.RegularExpressions.Regex.Replace(t, "[^a-z0-9]", "");
        }

        /// <summary>
        /// The input can list several adapters separated by commas, semicolons or newlines. The
        /// longest matching normalized table name across all of them wins, not the highest score.
        /// </summary>
        public static Gpu Match(string windowsNames)
        {
            if (string.IsNullOrWhiteSpace(windowsNames)) return null;
            Gpu best = null; int bestLen = 0;
            foreach (string n in windowsNames.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string w = Norm(n);
                foreach (var g in All)
                {
                    string m = Norm(g.Name);
                    // For example, "rtx306012gb" matches "rtx3060" because the rest is "12gb".
                    // "rtx4070tisuper" does not match "rtx4070", because "tisuper" is not a size.
                    if (w == m || (w.StartsWith(m) && System.Text.RegularExpressions.Regex.IsMatch(w.Substring(m.Length), @"^(\d+gb)?$")))
                        if (m.Length > bestLen) { best = g; bestLen = m.Length; }
                }
                // Fallback only while nothing has matched yet. The table name minus its size must
                // equal the input. The size is cut before normalizing, while a space still parts it
                // from the model number. "gtx1060" ties between the 6GB and 3GB entries, and the
                // higher-scored one seen first is kept.
                if (best == null)
                    foreach (var g in All)
                    {
                        string m = Norm(g.Name);
                        // bestLen is set from the full normalized name including its size. A later
                        // adapter must then match a longer table name to replace this one, and
                        // once best is set the fallback is skipped for later adapters.
                        if (Norm(System.Text.RegularExpressions.Regex.Replace(g.Name, @" \d+GB$", "")) == w && m.Length > bestLen)
                        { best = g; bestLen = m.Length; }
                    }
            }
            return best;
        }
        /// <summary>
        /// Returns 0 for null or for a Gpu that is not in All, because IndexOf gives -1.
        /// </summary>
        public static int Rank(Gpu g) => All.IndexOf(g) + 1;
    }
}
