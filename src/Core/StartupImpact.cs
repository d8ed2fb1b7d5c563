/*
 * Measures how much CPU time and disk I/O the enabled startup programs have used, counting only
 * processes created within eight minutes of boot, and stores the totals per executable in a text
 * file in the data directory. Measure builds the set of enabled executable paths from
 * StartupManager, walks the running processes, and matches each image path against that set. The
 * file's first line holds the measurement time, which MeasuredAt reads. The remaining lines are
 * path|cpuMs|ioBytes records that Load reads back and grades with Level. AutoMeasure decides
 * whether to run Measure based on uptime and on the boot time saved in Settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Cylelix.Core
{
    // Impacto das aplicações de inicialização — medido pós-boot.
    //
    // Soma CPU e I/O dos programas de inicialização ativos que subiram nos primeiros minutos após o boot.
    // A medição só vale até 20 min de uptime; no auto-medir, o PC precisa estar ligado ≥ 2 min,
    // e a medição guarda o boot em que rodou para não ser repetida no mesmo boot.
    public static class StartupImpact
    {
        /// <summary>
        /// 0x1000 is PROCESS_QUERY_LIMITED_INFORMATION, the narrow query right that is enough for
        /// the image-name, times and I/O counter calls below.
        /// </summary>
        const uint QueryLimited = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")] static extern bool GetProcessTimes(IntPtr h, out long creation, out long exit, out long kernel, out long user);
        [DllImport("kernel32.dll")] static extern bool GetProcessIoCounters(IntPtr h, out IO_COUNTERS c);

        [StructLayout(LayoutKind.Sequential)]
        struct IO_COUNTERS { public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes; }

        /// <summary>
        /// Shared by Measure (writer), Load and MeasuredAt (readers).
        /// </summary>
        static string Path => System.IO.Path.Combine(Brand.DataDir, "impacto.txt");

        /// <summary>
        /// Uptime comes from the system tick count, so 19.5 minutes passes and 20.1 fails.
        /// </summary>
        public static bool CanMeasureNow => SysInfo.Uptime.TotalMinutes <= 20;

        /// <summary>
        /// Returns the Portuguese grade strings. Over 1000 ms CPU or over 3 MB (3145728 bytes) of
        /// I/O is "alto". At or under both 300 ms and 300 KB (307200 bytes) is "baixo". Anything
        /// between is "medio", e.g. 500 ms with 100 KB.
        /// </summary>
        public static string Level(long cpuMs, long io)
        {
            if (cpuMs > 1000 || io > 3145728) return "alto";
            return cpuMs <= 300 && io <= 307200 ? "baixo" : "medio";
        }

        /// <summary>
        /// Trims whitespace and surrounding quotes, expands environment variables, resolves a full
        /// path and lowercases it so it matches the lowercased image names Measure compares. If
        /// GetFullPath throws, the trimmed, lowercased text is returned with its quotes kept. Blank
        /// input gives null, which Measure filters out.
        /// </summary>
        public static string Norm(string exe)
        {
            if (string.IsNullOrWhiteSpace(exe)) return null;
            try { return System.IO.Path.GetFullPath(Environment.ExpandEnvironmentVariables(exe.Trim().Trim('"'))).ToLowerInvariant(); }
            catch { return exe.Trim().ToLowerInvariant(); }
        }

        public static DateTime? MeasuredAt
        {
            get
            {
                try
                {
                    if (!File.Exists(Path)) return null;
                    DateTime dt;
                    // Only the first line, the round-trip "o" timestamp written by Measure, is
                    // parsed, and RoundtripKind keeps its DateTimeKind. A missing file, unreadable
                    // file or unparsable line yields null.
                    return DateTime.TryParse(File.ReadLines(Path).FirstOrDefault(), null, System.Globalization.DateTimeStyles.RoundtripKind, out dt) ? dt : (DateTime?)null;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Keys compare case-insensitively. Lines with fewer than three fields are skipped. A
        /// non-numeric field throws into the empty catch, which ends reading at that line while
        /// keeping the entries already added.
        /// </summary>
        public static Dictionary<string, Entry> Load()
        {
            var map = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(Path)) return map;
                // Skip(1) drops the timestamp header line.
                foreach (var line in File.ReadAllLines(Path, Encoding.UTF8).Skip(1))
                {
                    var p = line.Split('|');
                    if (p.Length < 3) continue;
                    long cpu = long.Parse(p[1]), io = long.Parse(p[2]);
                    map[p[0]] = new Entry { CpuMs = cpu, IoBytes = io, Level = Level(cpu, io) };
                }
            }
            catch { }
            return map;
        }

        // Anti-cheats e afins: os processos deles nunca são abertos.
        static readonly string[] Skip = {
            "vgc", "vgtray", "vanguard", "easyanticheat", "battleye", "beservice", "faceit",
            "riotclient", "gameguard", "xigncode", "nprotect" };

        public static int Measure()
        {
            // Paths of enabled items are normalized the same way as process image paths so the
            // Contains check can match them. Shortcut items contribute their target through
            // ExePath.
            var enabled = new HashSet<string>(
                StartupManager.List().Where(i => i.Enabled)
                              .Select(i => Norm(StartupManager.ExePath(i))).Where(x => x != null),
                StringComparer.OrdinalIgnoreCase);
            // Boot time is estimated as now minus uptime and is reused both for the eight-minute
            // cutoff and for the value saved in Settings.
            DateTime boot = DateTime.Now - SysInfo.Uptime;
            // Several processes of the same executable add into one entry.
            var agg = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase); // [cpuMs, io]

            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    string name = p.ProcessName;
                    // Skips PIDs 0 through 4, names GameMode reports as games, and any name
                    // containing a Skip entry as a substring.
                    if (p.Id <= 4 || GameMode.IsKnownGame(name)
                        || Skip.Any(s => name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    IntPtr h = OpenProcess(QueryLimited, false, p.Id);
                    // Processes that refuse the query right are silently left out.
                    if (h == IntPtr.Zero) continue;
                    try
                    {
                        var sb = new StringBuilder(1024);
                        // The buffer size goes in and comes back as the written length in
                        // characters. A continue inside this try still runs the finally, so the
                        // handle is closed on every path.
                        int cap = sb.Capacity;
                        if (!QueryFullProcessImageName(h, 0, sb, ref cap)) continue;
                        string exe = sb.ToString().ToLowerInvariant();
                        if (!enabled.Contains(exe)) continue;
                        long creation, exit, kernel, user;
                        // GetProcessTimes gives creation as a FILETIME and kernel and user time in
                        // 100 ns units.
                        if (!GetProcessTimes(h, out creation, out exit, out kernel, out user)) continue;
                        // Só conta o que subiu nos primeiros 8 minutos após o boot.
                        if (DateTime.FromFileTime(creation) > boot.AddMinutes(8)) continue;
                        IO_COUNTERS io;
                        GetProcessIoCounters(h, out io);
                        long[] a;
                        if (!agg.TryGetValue(exe, out a)) agg[exe] = a = new long[2];
                        // For example, kernel+user = 25,000,000 units becomes 2500 ms.
                        a[0] += (kernel + user) / 10000; // 100 ns → ms
                        // These counters, like the CPU times, are totals over the process lifetime
                        // so far, not just its first minutes.
                        a[1] += (long)(io.ReadBytes + io.WriteBytes);
                    }
                    finally { CloseHandle(h); }
                }
                catch { }
                finally { p.Dispose(); }
            }

            // Builds the file as described in Load: timestamp header, then one path|cpu|io line
            // per executable.
            var sbOut = new StringBuilder(DateTime.Now.ToString("o") + "\n");
            foreach (var kv in agg) sbOut.Append(kv.Key).Append('|').Append(kv.Value[0]).Append('|').Append(kv.Value[1]).Append('\n');
            try { File.WriteAllText(Path, sbOut.ToString(), Encoding.UTF8); } catch { }
            // Saved at minute precision even if the file write failed, so AutoMeasure treats this
            // boot as measured either way.
            Settings.Set("inicio.impacto.boot", boot.ToString("yyyy-MM-dd HH:mm"));
            Log.Info("Impacto da inicialização medido: " + agg.Count + " programas");
            return agg.Count;
        }

        // Só dentro da janela de medição, com o PC ligado há ≥ 2 min. Mesmo boot já medido → pula.
        public static void AutoMeasure()
        {
            // Runs only between 2 and 20 minutes of uptime.
            if (!CanMeasureNow || SysInfo.Uptime.TotalMinutes < 2) return;
            DateTime boot = DateTime.Now - SysInfo.Uptime;
            DateTime prev;
            // Because boot is recomputed from the clock and saved truncated to the minute, a
            // 3-minute tolerance is used. A saved 08:00 against a computed 08:01 differs by 1 and
            // skips.
            if (DateTime.TryParse(Settings.Get("inicio.impacto.boot"), out prev)
                && Math.Abs((prev - boot).TotalMinutes) < 3) return; // mesmo boot já medido
            Measure();
        }

        /// <summary>
        /// One row read by Load, with Level computed from the two figures.
        /// </summary>
        public sealed class Entry
        {
            public long CpuMs;
            public long IoBytes;
            public string Level;
        }
    }
}
