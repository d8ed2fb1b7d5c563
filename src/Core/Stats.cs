/*
 * Keeps a running total of freed bytes as one number in a text file. AddFreed reads the current
 * total, adds to it and rewrites the file.
 */
using System;
using System.Globalization;
using System.IO;

namespace Cylelix.Core
{
    /// <summary>Total liberado, em bytes. Salvo em disco pra somar entre aberturas.</summary>
    public static class Stats
    {
        private static string FilePath { get { return Path.Combine(Brand.DataDir, "liberado.dat"); } }

        public static long TotalFreed
        {
            get
            {
                // A missing file, a failed read or non-numeric text all read as 0.
                try { return File.Exists(FilePath) ? long.Parse(File.ReadAllText(FilePath).Trim(), CultureInfo.InvariantCulture) : 0; }
                catch { return 0; }
            }
        }

        public static void AddFreed(long bytes)
        {
            // Zero and negative amounts are ignored.
            if (bytes <= 0) return;
            // Write errors are dropped, and the old total stays.
            try { File.WriteAllText(FilePath, (TotalFreed + bytes).ToString(CultureInfo.InvariantCulture)); }
            catch { }
        }
    }
}
