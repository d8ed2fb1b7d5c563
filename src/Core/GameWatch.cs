/*
 * Watches a running game on a background thread and looks for what else on the machine might be
 * making it stutter. Start resets all shared state and launches Loop. Each pass of Loop records a
 * Moment naming the heaviest other process by CPU and by RAM, and every second pass pings the
 * remote server the game is connected to. Blame later matches the recorded moments to the times
 * the game dropped frames and names a likely culprit, and Describe turns that result into a
 * Portuguese sentence. The collections are read from other threads, so they are guarded by locks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;

namespace Cylelix.Core
{
    public static class GameWatch
    {
        private static Thread _thread;
        /// <summary>
        /// Volatile so that Loop sees the write from Stop on its next check without taking a lock.
        /// </summary>
        private static volatile bool _run;
        /// <summary>
        /// The game's pid and exe name are set by Start before the thread starts, and Loop only
        /// reads them after that.
        /// </summary>
        private static int _pid;
        private static string _exe;
        /// <summary>
        /// A value of -1 means there is no server or no recent successful ping.
        /// </summary>
        public static int Ping { get; private set; } = -1;
        public static string Server { get; private set; }

        /// <summary>
        /// One sample from Loop. TopCpuPct is a share of the whole machine, not of one core.
        /// </summary>
        public sealed class Moment
        {
            public DateTime T;
            public string TopCpu;
            public double TopCpuPct;
            public string TopRam;
            public long TopRamBytes;
        }

        /// <summary>
        /// Loop stops adding once the list holds 8000 entries. Later samples are dropped, not
        /// rotated in.
        /// </summary>
        private static readonly List<Moment> _moments = new List<Moment>();
        /// <summary>
        /// _pings keeps the last five successful round trips for the rolling Ping value, and
        /// _allPings keeps up to 5000 for the session median. Both are guarded by the lock on
        /// _pings.
        /// </summary>
        private static readonly Queue<int> _pings = new Queue<int>();
        private static readonly List<int> _allPings = new List<int>();

        /// <summary>
        /// Returns 0 until there are three samples. After that it returns the upper middle value,
        /// so [20,30,40,50] gives index 2, which is 40.
        /// </summary>
        public static int PingMedian()
        {
            lock (_pings) return _allPings.Count < 3 ? 0 : _allPings.OrderBy(v => v).ElementAt(_allPings.Count / 2);
        }

        /// <summary>
        /// Calls Stop first so that only one loop thread runs at a time, and clears every list
        /// before setting _run.
        /// </summary>
        public static void Start(int gamePid, string gameExe)
        {
            Stop();
            _pid = gamePid; _exe = gameExe; Ping = -1; Server = null;
            lock (_moments) _moments.Clear();
            lock (_pings) { _pings.Clear(); _allPings.Clear(); }
            _run = true;
            _thread = new Thread(Loop) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "Cylelix GameWatch" };
            _thread.Start();
        }

        public static void Stop()
        {
            _run = false;
            // Waits up to 1.5 s for the thread. Loop sleeps in 100 ms steps, so it normally
            // notices _run within that time.
            try { _thread?.Join(1500); } catch { }
            _thread = null; Ping = -1; Server = null;
        }

        public static List<Moment> Moments()
        {
            // Returns a copy so that callers can enumerate it while Loop keeps adding.
            lock (_moments) return _moments.ToList();
        }

        /// <summary>
        /// CPU use needs two snapshots, so the first pass only stores a baseline and records no
        /// Moment.
        /// </summary>
        private static void Loop()
        {
            Dictionary<int, long> lastCpu = null;
            DateTime lastCpuAt = DateTime.Now;
            int pingTick = 0;
            while (_run)
            {
                try
                {
                    var procs = ProcSnapshot.Take();
                    var now = DateTime.Now;
                    if (lastCpu != null)
                    {
                        double winMs = (now - lastCpuAt).TotalMilliseconds;
                        string topName = null; double topPct = 0;
                        // Leaves out pid 0, the game's own pid and anything Same accepts.
                        // Processes are grouped by name so that a multi-process app counts as one.
                        foreach (var grp in procs.Where(p => p.Pid > 0 && p.Pid != _pid && !Same(p.Name)).GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
                        {
                            long d = 0;
                            foreach (var p in grp)
                                if (lastCpu.TryGetValue(p.Pid, out long prev) && p.Cpu100ns >= prev) d += p.Cpu100ns - prev;
                            // Cpu100ns is in 100 ns units, so dividing by 10000 gives
                            // milliseconds. For example, 4000 ms of CPU over a 2000 ms window on 8
                            // cores gives 4000/2000/8*100 = 25%.
                            double pct = (d / 10000.0) / winMs / Math.Max(1, Environment.ProcessorCount) * 100.0;
                            if (pct > topPct) { topPct = pct; topName = grp.Key; }
                        }
                        // Memory Compression is left out along with the game. The first entry
                        // RamByName returns is recorded.
                        var ram = ProcSnapshot.RamByName(procs.Where(p => p.Pid != _pid && !Same(p.Name) && !p.Name.Equals("Memory Compression", StringComparison.OrdinalIgnoreCase)));
                        var r = ram.FirstOrDefault();
                        lock (_moments) if (_moments.Count < 8000)
                                _moments.Add(new Moment { T = now, TopCpu = topName, TopCpuPct = Math.Round(topPct, 1), TopRam = r?.Item1, TopRamBytes = r?.Item2 ?? 0 });
                    }
                    // The new baseline is keyed by pid. GroupBy keeps one entry per pid, so a
                    // duplicate pid in the snapshot cannot make ToDictionary throw.
                    lastCpu = procs.GroupBy(p => p.Pid).ToDictionary(g => g.Key, g => g.First().Cpu100ns); lastCpuAt = now;

                    // Pings on passes 0, 2, 4 and so on, starting with the first.
                    if (pingTick++ % 2 == 0) MeasurePing();
                }
                catch (Exception ex) { Log.Warn("GameWatch: " + ex.Message); }
                // Sleeps about 2 s in 100 ms slices so that Stop can end the wait quickly.
                for (int i = 0; i < 20 && _run; i++) Thread.Sleep(100);
            }
        }

        private static bool Same(string n) => (n != null && _exe != null && n.Equals(_exe, StringComparison.OrdinalIgnoreCase)) || GameMode.IsKnownGame(n);

        /// <summary>
        /// Looks up the server again on each call, so a change of server is followed. A success
        /// resets _miss. Only three failures in a row set Ping to -1, so one or two lost pings keep
        /// the last value.
        /// </summary>
        private static void MeasurePing()
        {
            var ep = FindServer(_pid);
            if (ep == null) { Ping = -1; Server = null; return; }
            Server = ep.ToString();
            try
            {
                using (var p = new Ping())
                {
                    var r = p.Send(ep.Address, 1000);
                    if (r.Status == IPStatus.Success)
                    {
                        _miss = 0;
                        lock (_pings)
                        {
                            _pings.Enqueue((int)r.RoundtripTime);
                            if (_allPings.Count < 5000) _allPings.Add((int)r.RoundtripTime);
                            while (_pings.Count > 5) _pings.Dequeue();

                            // The median of the last five. For example, 40,42,90,41,43 sorts to
                            // 40,41,42,43,90 and gives 42, so a single spike does not move it.
                            Ping = _pings.OrderBy(v => v).ElementAt(_pings.Count / 2);
                        }
                    }
                    else { if (++_miss >= 3) Ping = -1; }
                }
            }
            catch { if (++_miss >= 3) Ping = -1; }
        }
        /// <summary>
        /// Counts consecutive failed pings and is only touched by the loop thread.
        /// </summary>
        private static int _miss;

        private const int AF_INET = 2;
        /// <summary>
        /// The Win32 TCP_TABLE_CLASS value that returns every IPv4 connection together with its
        /// owning pid.
        /// </summary>
        private const int TCP_TABLE_OWNER_PID_ALL = 5;

        [DllImport("iphlpapi.dll")]
        private static extern uint GetExtendedTcpTable(IntPtr tbl, ref int len, bool sort, int af, int cls, int reserved);


        // Portas que não são de jogo (HTTP/HTTPS, XMPP e afins): serviços em segundo plano.
        private static readonly HashSet<int> IgnorePorts = new HashSet<int> { 80, 443, 5222, 5223, 8080, 8443, 2099 };
        /// <summary>
        /// The first call passes no buffer and only learns the size. The second call fills the
        /// buffer, which holds a count followed by 24-byte rows: state at offset 0, remote address
        /// at 12, remote port at 16 and owning pid at 20. Returns the first established connection
        /// of the pid to a non-local address on a port not in IgnorePorts, or null.
        /// </summary>
        public static IPEndPoint FindServer(int pid)
        {
            if (pid <= 0) return null;
            int len = 0;
            GetExtendedTcpTable(IntPtr.Zero, ref len, true, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
            if (len <= 0) return null;
            IntPtr buf = Marshal.AllocHGlobal(len);
            try
            {
                // If the table grew between the two calls, this call fails and returns null. The
                // next pass tries again.
                if (GetExtendedTcpTable(buf, ref len, true, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0) != 0) return null;
                int n = Marshal.ReadInt32(buf);
                const int rowSize = 24;
                for (int i = 0; i < n; i++)
                {
                    IntPtr row = new IntPtr(buf.ToInt64() + 4 + i * rowSize);
                    int state = Marshal.ReadInt32(row);
                    int owner = Marshal.ReadInt32(row, 20);
                    // State 5 is an established connection.
                    if (owner != pid || state != 5) continue;
                    uint raddr = (uint)Marshal.ReadInt32(row, 12);
                    // The port is stored high byte first, so bytes 0x1F and 0x90 give 8080.
                    int rport = (Marshal.ReadByte(row, 16) << 8) | Marshal.ReadByte(row, 17);
                    // The mask stops addresses with a high first byte from turning into a negative
                    // long.
                    var ip = new IPAddress((long)raddr & 0xFFFFFFFF);
                    if (Local(ip)) continue;
                    var ep = new IPEndPoint(ip, rport);
                    // A connection on an ignored port does not stop the scan. Later rows are still
                    // checked.
                    if (!IgnorePorts.Contains(rport)) return ep;
                }
                return null;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        /// <summary>
        /// Treats loopback, 10/8, 192.168/16, 172.16/12, link-local 169.254/16, 100.64/10 and 0/8
        /// as local. It reads IPv4 bytes, which is all FindServer produces.
        /// </summary>
        private static bool Local(IPAddress ip)
        {
            var b = ip.GetAddressBytes();
            if (b[0] == 127 || b[0] == 10) return true;
            if (b[0] == 192 && b[1] == 168) return true;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
            if (b[0] == 169 && b[1] == 254) return true;
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return true;
            if (b[0] == 0) return true;
            return false;
        }

        /// <summary>
        /// Needs at least 3 drops and 5 moments. Each drop takes its nearest moment if that moment
        /// is within 2.5 s, and the same moment can be taken by two drops. With at least 3 hits, a
        /// RAM cause names the most common top RAM process if it appears in at least 40% of hits.
        /// Otherwise the most common top CPU process at 8% or more must appear in at least max(2,
        /// 30% of hits). Returns "ram|name|bytes|count", "cpu|name|pct|count" or "".
        /// </summary>
        public static string Blame(List<DateTime> drops, string cause)
        {
            var ms = Moments();
            if (drops.Count < 3 || ms.Count < 5) return "";
            var hits = new List<Moment>();
            foreach (var t in drops)
            {
                var near = ms.OrderBy(x => Math.Abs((x.T - t).TotalSeconds)).First();
                if (Math.Abs((near.T - t).TotalSeconds) <= 2.5) hits.Add(near);
            }
            if (hits.Count < 3) return "";
            if (cause == "ram")
            {
                var g = hits.Where(h => h.TopRam != null).GroupBy(h => h.TopRam, StringComparer.OrdinalIgnoreCase).OrderByDescending(x => x.Count()).FirstOrDefault();
                if (g != null && g.Count() >= hits.Count * 0.4)
                    return "ram|" + g.Key + "|" + ((long)g.Average(h => h.TopRamBytes)) + "|" + g.Count();
            }
            var c = hits.Where(h => h.TopCpu != null && h.TopCpuPct >= 8).GroupBy(h => h.TopCpu, StringComparer.OrdinalIgnoreCase).OrderByDescending(x => x.Count()).FirstOrDefault();
            if (c == null || c.Count() < Math.Max(2, hits.Count * 0.3)) return "";
            double hitAvg = c.Average(h => h.TopCpuPct);
            // The average over every recorded moment in which this process led on CPU, not only
            // the moments near drops.
            double gameAvg = ms.Where(m => string.Equals(m.TopCpu, c.Key, StringComparison.OrdinalIgnoreCase)).Select(m => m.TopCpuPct).DefaultIfEmpty(0).Average();
            // The result is kept only if the process is above 20% during drops or 15% above its
            // own usual level. For example, 12% against a usual 11% gives 12 < 12.65 and is
            // rejected.
            if (hitAvg < 8 || (hitAvg < gameAvg * 1.15 && hitAvg < 20)) return "";
            return "cpu|" + c.Key + "|" + Math.Round(hitAvg) + "|" + c.Count();
        }

        /// <summary>
        /// Parses the format produced by Blame. For "ram" the third field is a byte count, and for
        /// "cpu" it is a percent.
        /// </summary>
        public static string Describe(string blame, int drops)
        {
            if (string.IsNullOrEmpty(blame)) return null;
            var p = blame.Split('|');
            if (p.Length < 4) return null;
            string who = ProcSnapshot.Pretty(p[1]);
            if (p[0] == "ram") return string.Format("{0} estava usando {1} de RAM em {2} de {3} travadinhas.", who, Format.Bytes(long.Parse(p[2])), p[3], drops);
            return string.Format("{0} usou {1}% do processador em {2} de {3} travadinhas.", who, p[2], p[3], drops);
        }
    }
}
