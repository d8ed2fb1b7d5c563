/*
 * Reads a CPU temperature that an external hardware monitor publishes, polled on one background
 * thread that starts lazily. CpuTemp and Probe record when a caller last asked and start the
 * thread. Every two seconds the loop detects which monitor is running, reads either HWiNFO's
 * shared memory or the monitor's WMI namespace, and stores the value with its timestamp in static
 * fields that CpuTemp reads back. CpuTemp hides readings older than six seconds, and the loop
 * idles after a minute without requests.
 */
using System;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Management;
using System.Threading;

namespace Cylelix.Core
{
    // Temperaturas vindas de outro programa de monitoramento (HWiNFO, LibreHardwareMonitor,
    // OpenHardwareMonitor). Sem driver próprio, sem DLL embarcada — lê o que o outro já publica.
    public static class ExternalSensors
    {
        /// <summary>
        /// The order sets priority: FromHwinfo returns the first label in this list that has a
        /// reading, whatever order the sensors have in memory. Example: if both CPU Package and CPU
        /// are present, CPU Package wins.
        /// </summary>
        static readonly string[] CpuLabels = { "CPU (Tctl/Tdie)", "CPU Package", "CPU Die (average)",
            "CPU (Tdie)", "CPU (Tctl)", "Core Max", "CPU" };

        static Thread _thread;
        static double? _cpu;
        static DateTime _cpuAt;    // quando a leitura foi feita
        static int _lastAsk = Environment.TickCount;
        public static string Source { get; private set; }     // de onde saiu o número
        public static string Running { get; private set; }   // programa detectado, com ou sem sensor

        // Sonda é acordada só quando alguém precisa de sensor.
        public static double? CpuTemp()
        {
            _lastAsk = Environment.TickCount;
            EnsureThread();
            // A stale or never-set reading gives null; _cpuAt starts at DateTime.MinValue, so
            // before the first reading the age is far above six seconds.
            return (DateTime.Now - _cpuAt).TotalSeconds <= 6 ? _cpu : (double?)null;
        }
        // Sobe a sonda sem pedir leitura.
        public static void Probe() { _lastAsk = Environment.TickCount; EnsureThread(); }
        static void EnsureThread()
        {
            // Once created, the thread is never stopped; when nobody asks, it idles instead.
            if (_thread != null) return;
            _thread = new Thread(Loop) { IsBackground = true, Priority = ThreadPriority.BelowNormal,
                Name = "Cylelix sensores externos" };
            _thread.Start();
        }
        static void Loop()
        {
            int tick = 0;
            while (true)
            {
                try
                {
                    // Ninguém perguntou há 60 s: dorme de vez (sobe de novo no primeiro consumo).
                    if (Environment.TickCount - _lastAsk > 60_000) { Thread.Sleep(2000); continue; }
                    // Detection runs on the first active pass and then on every 15th, about every
                    // 30 seconds. Idle passes do not advance tick, and Running becomes null when
                    // no monitor is found.
                    if (tick++ % 15 == 0) Running = Detect();
                    double? v = null;
                    string src = null;
                    if (Running == "HWiNFO") { v = FromHwinfo(); src = "HWiNFO"; }
                    else if (Running != null) { v = FromWmi(Running); src = Running; }
                    // A failed read keeps the old value, so CpuTemp can still serve it for up to
                    // six seconds; Source is cleared only after ten seconds without a reading.
                    if (v != null) { _cpu = v; _cpuAt = DateTime.Now; Source = src; }
                    else if ((DateTime.Now - _cpuAt).TotalSeconds > 10) Source = null;
                }
                catch { }
                Thread.Sleep(2000);
            }
        }

        static string Detect()
        {
            // Returns the first match in process enumeration order. HWiNFO matches by prefix, so
            // any process name that starts with it counts, while the other two need an exact name.
            foreach (var p in Process.GetProcesses())
            {
                string n;
                // Each process object is disposed right after its name is read, and processes
                // whose name cannot be read are skipped.
                try { n = p.ProcessName; } catch { continue; } finally { p.Dispose(); }
                if (n.StartsWith("HWiNFO", StringComparison.OrdinalIgnoreCase)) return "HWiNFO";
                if (n.Equals("LibreHardwareMonitor", StringComparison.OrdinalIgnoreCase))
                    return "LibreHardwareMonitor";
                if (n.Equals("OpenHardwareMonitor", StringComparison.OrdinalIgnoreCase))
                    return "OpenHardwareMonitor";
            }
            return null;
        }

        // HWiNFO Shared Memory v2: o programa exporta os sensores num bloco mapeado em
        // memória, aberto aqui só para leitura. Se o layout do cabeçalho fugir do
        // esperado, por segurança não retorna nada.
        static double? FromHwinfo()
        {
            try
            {
                using (var mmf = MemoryMappedFile.OpenExisting("Global\\HWiNFO_SENS_SM2",
                                                                MemoryMappedFileRights.Read))
                using (var v = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read))
                {
                    if (v.ReadUInt32(0) == 0x44414544) return null;   // "DEAD" = memória compartilhada encerrada
                    // These header fields give where the sensor entries start, the size of each
                    // entry and how many there are; entries are then read as a flat array at
                    // sensOff plus i times elemSz.
                    uint sensOff = v.ReadUInt32(32), elemSz = v.ReadUInt32(36), elemN = v.ReadUInt32(40);
                    // Rejects headers outside the expected bounds, so a bad size or count cannot
                    // drive reads across the view.
                    if (elemSz < 0x13C || elemN == 0 || elemN > 20_000) return null;
                    var best = new double?[CpuLabels.Length];
                    var raw = new byte[128];
                    for (uint i = 0; i < elemN; i++)
                    {
                        long o = sensOff + i * (long)elemSz;
                        if (v.ReadUInt32(o) != 1) continue;   // tipo 1 = sensor de temperatura
                        // The label is a fixed 128-byte field, cut at the first zero byte, decoded
                        // with the system default code page and trimmed.
                        v.ReadArray(o + 12, raw, 0, raw.Length);
                        int z = Array.IndexOf(raw, (byte)0);
                        string label = System.Text.Encoding.Default
                            .GetString(raw, 0, z < 0 ? raw.Length : z).Trim();
                        int idx = Array.FindIndex(CpuLabels,
                            c => label.Equals(c, StringComparison.OrdinalIgnoreCase));
                        if (idx < 0) continue;
                        double val = v.ReadDouble(o + 284);   // ValueNow
                        // Keeps only the first entry for each label, and only values strictly
                        // between 5 and 125.
                        if (val > 5 && val < 125 && best[idx] == null) best[idx] = val;
                    }
                    // Null when no known label had a valid value.
                    return best.FirstOrDefault(b => b != null);
                }
            }
            catch { return null; }
        }

        // LHM/OHM: root\OpenHardwareMonitor ou root\LibreHardwareMonitor. WMI é lento,
        // mas roda fora da UI.
        static double? FromWmi(string ns)
        {
            try
            {
                // The namespace is root\ plus the program name that Detect returned.
                using (var s = new ManagementObjectSearcher("root\\" + ns,
                    "SELECT Name, Value, Identifier FROM Sensor WHERE SensorType='Temperature'"))
                {
                    s.Options.Timeout = TimeSpan.FromSeconds(3);
                    // Keeps only sensors whose identifier contains cpu and whose value lies
                    // strictly between 5 and 125.
                    var r = s.Get().Cast<ManagementObject>()
                        .Select(m => new { N = m["Name"] as string ?? "", V = Convert.ToDouble(m["Value"]),
                                            I = m["Identifier"] as string ?? "" })
                        .Where(x => x.I.IndexOf("cpu", StringComparison.OrdinalIgnoreCase) >= 0
                                    && x.V > 5 && x.V < 125).ToList();
                    // Preferred names are tried in order; if none match, the hottest remaining CPU
                    // sensor is returned, or null when none remain.
                    string[] order = { "Core (Tctl/Tdie)", "CPU Package", "Core (Tctl)", "Core (Tdie)",
                                       "Core Average", "Core Max" };
                    foreach (var want in order)
                    {
                        var hit = r.FirstOrDefault(x => x.N.Equals(want, StringComparison.OrdinalIgnoreCase));
                        if (hit != null) return hit.V;
                    }
                    return r.Count > 0 ? r.Max(x => x.V) : (double?)null;
                }
            }
            catch { return null; }
        }
    }
}
