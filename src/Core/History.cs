/*
 * Keeps a tab-separated log of the app's actions in its data folder and reads it back newest
 * first. Add appends one line per action and trims the file once it grows too large. Read parses
 * the lines, and FreedSince sums the numbers stored by cleanup entries. One lock serialises all
 * file access, and I/O errors are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Cylelix.Core
{
    /// <summary>
    /// One parsed log line; Detail is empty when the line had only four fields.
    /// </summary>
    public sealed class HistoryEntry
    {
        public DateTime When;
        public string Kind, Ref, Title, Detail;
    }

    /// <summary>
    /// Registro de tudo o que o app fez de fato: o que abriu, o que desativou e o que limpou.
    /// Quando o arquivo passa de 256 KB, fica só com as últimas 600 linhas, na pasta de dados do app.
    /// </summary>
    public static class History
    {
        private const int Max = 600;
        private static readonly object Lock = new object();

        /// <summary>
        /// Being thread-static, Quiet suppresses entries only for the thread that set it.
        /// </summary>
        [ThreadStatic] public static bool Quiet;   // internos registram nada

        private static string FilePath { get { return Path.Combine(Brand.DataDir, "historico.csv"); } }

        public static void Add(string kind, string reference, string title, string detail = null)
        {
            if (Quiet || string.IsNullOrEmpty(kind)) return;
            // The round-trip "o" timestamp keeps Read's invariant parse exact; Clean strips tabs
            // and line breaks so no field can split a record.
            string line = string.Join("\t", new[]
            {
                DateTime.Now.ToString("o", CultureInfo.InvariantCulture), kind, Clean(reference), Clean(title), Clean(detail)
            });
            lock (Lock)
            {
                try
                {
                    File.AppendAllText(FilePath, line + "\r\n", Encoding.UTF8);
                    var fi = new FileInfo(FilePath);
                    // Once the file passes 262,144 bytes it is rewritten to keep only the last 600
                    // lines; a file of 650 lines skips the first 50.
                    if (fi.Length > 256 * 1024)   // poda: guarda só o final
                    {
                        string[] all = File.ReadAllLines(FilePath, Encoding.UTF8);
                        File.WriteAllLines(FilePath, all.Skip(Math.Max(0, all.Length - Max)), Encoding.UTF8);
                    }
                }
                catch { }
            }
        }

        private static string Clean(string s) { return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }

        public static List<HistoryEntry> Read(int max = 300)
        {
            var list = new List<HistoryEntry>();
            lock (Lock)
            {
                try
                {
                    if (!File.Exists(FilePath)) return list;
                    string[] all = File.ReadAllLines(FilePath, Encoding.UTF8);
                    // Walking backwards returns the newest entries first and stops at max valid
                    // entries; malformed lines are skipped and not counted.
                    for (int i = all.Length - 1; i >= 0 && list.Count < max; i--)
                    {
                        string[] f = all[i].Split('\t');
                        DateTime when;
                        if (f.Length >= 4 && DateTime.TryParse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out when))
                            list.Add(new HistoryEntry { When = when, Kind = f[1], Ref = f[2], Title = f[3], Detail = f.Length > 4 ? f[4] : "" });
                    }
                }
                catch { }
            }
            return list;
        }

        public static void Clear()
        {
            lock (Lock)
            {
                try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
            }
        }

        /// <summary>Total liberado pelas limpezas registradas desde uma data.</summary>
        public static long FreedSince(DateTime since)
        {
            // Only the last 600 entries are considered, so older cleanups are missed even if they
            // fall after since. A Detail that does not parse as a number adds 0.
            return Read(Max).Where(e => e.Kind == "clean" && e.When >= since)
                            .Sum(e => { long v; return long.TryParse(e.Detail, out v) ? v : 0; });
        }
    }
}
