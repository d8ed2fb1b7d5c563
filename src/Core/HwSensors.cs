/*
 * Collects live hardware sensor readings into categorised groups, trying three sources in turn:
 * HWiNFO's shared memory, the WMI namespace of a running LibreHardwareMonitor or
 * OpenHardwareMonitor, and Windows' own thermometers plus disk temperatures. Read takes the first
 * source that yields data and caches the result under a lock, reusing it for 1.5 s or 3 s
 * depending on the source. Peek returns that cache at once and refreshes it on a background task.
 * The first two sources classify groups by name or hardware type and pass them through Tidy for a
 * fixed display order. Highlight reduces a category to a single temperature.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Management;
using System.Text;

namespace Cylelix.Core
{
    /// <summary>
    /// Leitura de sensores em tempo real (CPU/GPU/placa-mãe/RAM/disco):
    ///   1º HWiNFO — a memória compartilhada dele traz centenas de sensores sem custo
    ///   2º LibreHardwareMonitor / OpenHardwareMonitor — via WMI (o app detecta, não bundla)
    ///   3º Windows — termômetros térmicos + temperatura SMART dos discos
    /// </summary>
    public static class HwSensors
    {
        // tipos de sensor, como a memória do HWiNFO os numera
        public const int Temp = 1, Volt = 2, Fan = 3, Power = 5, Clock = 6, Usage = 7;

        /// <summary>
        /// One sensor value with the range HWiNFO or WMI reported; the Windows fallback sets Min
        /// and Max equal to Value.
        /// </summary>
        public sealed class Reading
        {
            public string Label, Unit;
            public int Type;          // Temp/Volt/Fan/Power/Clock/Usage
            public double Value, Min, Max;
        }
        /// <summary>
        /// A hardware device and its readings; Cat decides display order in Tidy and lookup in
        /// Highlight.
        /// </summary>
        public sealed class Group
        {
            public string Cat;        // cpu/gpu/placa/ram/disco/outros
            public string Name;
            public List<Reading> Items = new List<Reading>();
        }

        /// <summary>
        /// Guards Read's cache refresh; Peek and the fields below read _last and the disk cache
        /// without it.
        /// </summary>
        private static readonly object Lock = new object();
        private static List<Group> _last = new List<Group>();
        private static DateTime _at = DateTime.MinValue;
        /// <summary>
        /// Reading Source calls Read, so it may itself trigger a full sensor refresh.
        /// </summary>
        private static string _source; public static string Source { get { Read(); return _source; } }
        private static readonly Sensors NativeSensors = new Sensors();

        public static List<Group> Read()
        {
            lock (Lock)
            {
                // The cache lasts 1500 ms for HWiNFO and the Windows fallback and 3000 ms for WMI.
                // For example, a call 2 s after a WMI read returns the cached list.
                if ((DateTime.Now - _at).TotalMilliseconds < (_source == "HWiNFO" || _source == "Windows" ? 1500 : 3000)) return _last;

                List<Group> r = null;
                string src = null;

                // 1º HWiNFO — memória compartilhada
                try { r = FromHwinfo(); if (r != null) src = "HWiNFO"; }
                catch { }

                // 2º LibreHardwareMonitor / OpenHardwareMonitor, quando estão rodando
                if (r == null)
                {
                    // Probe refreshes which monitor is running; only these two names have a
                    // namespace this class can query.
                    ExternalSensors.Probe();
                    string ns = ExternalSensors.Running;
                    if (ns == "LibreHardwareMonitor" || ns == "OpenHardwareMonitor")
                    {
                        try { r = FromWmi(ns); if (r != null) src = ns; } catch { }
                    }
                }

                // 3º Windows — termômetros térmicos e SMART dos discos
                if (r == null) { r = FromWindows(); src = "Windows"; }

                _last = r; _source = src; _at = DateTime.Now;
                return r;
            }
        }

        /// <summary>
        /// Leitura para telas que não podem travar: devolve o que estiver em cache na hora e atualiza
        /// em segundo plano. O primeiro retorno pode vir vazio, enquanto a primeira leitura termina.
        /// </summary>
        public static List<Group> Peek()
        {
            // Only one background refresh runs at a time. Until the first read finishes, this
            // returns the empty list created with the field.
            if (!_refreshing && (DateTime.Now - _at).TotalMilliseconds > 1500)
            {
                _refreshing = true;
                System.Threading.Tasks.Task.Run(() =>
                {
                    try { Read(); }
                    catch { }
                    finally { _refreshing = false; }
                });
            }
            return _last;
        }

        /// <summary>
        /// Temperatura de um componente: casa o rótulo com uma lista, em ORDEM DE PRIORIDADE; se nada casar,
        /// devolve o maior termômetro do grupo (o primeiro, para placa); null em ausência.
        /// </summary>
        public static double? Highlight(string cat, bool peek = false)
        {
            // Temperatures outside 5–130 are discarded as implausible before any matching.
            List<Reading> temps = (peek ? Peek() : Read()).Where(g => g.Cat == cat).SelectMany(g => g.Items)
                      .Where(r => r.Type == Temp && r.Value > 5 && r.Value < 130).ToList();
            if (temps.Count == 0) return null;
            string[] order = cat == "cpu"
                ? new[] { "CPU (Tctl/Tdie)", "CPU Package", "Core (Tctl/Tdie)", "CPU Die (average)", "CPU (Tdie)", "CPU (Tctl)", "Core Max", "CPU", "Processador" }
                : cat == "gpu"
                ? new[] { "GPU Temperature", "GPU Core", "GPU Hot Spot", "Placa de vídeo" }
                : cat == "placa"
                ? new[] { "Motherboard", "Mainboard", "System", "SYSTIN", "MB", "Placa-mãe", "Chipset", "PCH" }
                : new string[0];
            // For each preferred label, an exact match beats a prefix match, and earlier labels
            // beat later ones. With "Core Max" at 70 and "CPU Package" at 65, the CPU result is
            // 65, because "CPU Package" comes first.
            foreach (string pref in order)
            {
                Reading hit = temps.FirstOrDefault(x => x.Label.Equals(pref, StringComparison.OrdinalIgnoreCase))
                              ?? temps.FirstOrDefault(x => x.Label.StartsWith(pref, StringComparison.OrdinalIgnoreCase));
                if (hit != null) return hit.Value;
            }
            // Categories with no preference list, such as ram and disco, return their hottest
            // reading.
            return cat == "placa" ? temps[0].Value : temps.Max(x => x.Value);
        }

        // -----------------------------------------------------------------
        // classificação
        // -----------------------------------------------------------------
        private static string CatOf(string name)
        {
            // Order matters: "gpu" is tested before "cpu", so a name containing both is a GPU;
            // anything unmatched counts as the motherboard.
            string n = (name ?? "").ToLowerInvariant();
            if (n.Contains("gpu")) return "gpu";
            if (n.Contains("cpu")) return "cpu";
            if (n.Contains("dimm") || n.Contains("memory") || n.Contains("spd") || n.Contains("ddr")) return "ram";
            if (n.Contains("s.m.a.r.t") || n.StartsWith("drive") || n.Contains("nvme") || n.Contains("ssd") || n.Contains("disk")) return "disco";
            if (n.Contains("network") || n.Contains("windows") || n.Contains("battery") || n.Contains("bateria") || n.StartsWith("system:")) return "outros";
            return "placa";
        }

        // ordem de exibição dos grupos e dos sensores dentro de cada um
        private static int Order(int type)
        {
            // Lower values sort first; voltages and any other type come last.
            switch (type) { case Temp: return 0; case Fan: return 1; case Power: return 2; case Usage: return 3; case Clock: return 4; default: return 5; }
        }

        private static List<Group> Tidy(IEnumerable<Group> groups)
        {
            string[] catOrder = { "cpu", "gpu", "placa", "ram", "disco", "outros" };
            // Groups with no readings are dropped. Items are replaced in place with a sorted copy;
            // OrderBy is stable, so readings of the same type keep their source order.
            return groups.Where(g => g.Items.Count > 0)
                .Select(g => { g.Items = g.Items.OrderBy(r => Order(r.Type)).ToList(); return g; })
                .OrderBy(g => Array.IndexOf(catOrder, g.Cat)).ToList();
        }

        // -----------------------------------------------------------------
        // 1º HWiNFO
        // -----------------------------------------------------------------
        private static List<Group> FromHwinfo()
        {
            // HWiNFO64 cria "Global\HWiNFO_SENS_SM2" ao rodar com memória compartilhada ligada.
            MemoryMappedFile mmf;
            // Without the mapping, HWiNFO is not sharing data, so null lets Read try the next
            // source.
            try { mmf = MemoryMappedFile.OpenExisting("Global\\HWiNFO_SENS_SM2", MemoryMappedFileRights.Read); }
            catch { return null; }
            using (mmf)
            using (MemoryMappedViewAccessor view = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read))
            {
                if (view.ReadUInt32(0) == 0x44414544) return null;   // 'DEAD': o HWiNFO deixou de atualizar a memória
                // The header gives the offset, record size and count of the sensor table and of
                // the reading table.
                uint grpOff = view.ReadUInt32(20), grpSize = view.ReadUInt32(24), grpCount = view.ReadUInt32(28),
                     readOff = view.ReadUInt32(32), reSize = view.ReadUInt32(36), reCount = view.ReadUInt32(40);
                // grupos: sensor local é 264 bytes com NameUser aos 136; leitura local é 316 bytes e sensIdx uint32 na 2ª posição
                if (grpSize < 264 || reSize < 316 || grpCount == 0 || grpCount > 2000 || reCount == 0 || reCount > 20000) return null;

                // Str reuses this 128-byte buffer, so len must never exceed 128. It cuts at the
                // first zero byte and decodes with the system default code page.
                var buf = new byte[128];
                string Str(long off, int len)
                {
                    view.ReadArray(off, buf, 0, len);
                    int end = Array.IndexOf(buf, (byte)0, 0, len);
                    return Encoding.Default.GetString(buf, 0, end < 0 ? len : end).Trim();
                }

                var sensors = new Group[grpCount];
                for (uint i = 0; i < grpCount; i++)
                {
                    // Records are stepped by the size the header reports, not a constant, so
                    // larger records still line up.
                    long o = grpOff + (long)i * grpSize;
                    string name = Str(o + 136, 128);
                    // The name at offset 136 is preferred; when empty, the name at offset 8 is
                    // used.
                    if (name.Length == 0) name = Str(o + 8, 128);
                    sensors[i] = new Group { Name = name, Cat = CatOf(name) };
                }
                for (uint i = 0; i < reCount; i++)
                {
                    long o = readOff + (long)i * reSize;
                    int type = (int)view.ReadUInt32(o);
                    if (type != Temp && type != Volt && type != Fan && type != Power && type != Clock && type != Usage) continue;
                    uint sensIdx = view.ReadUInt32(o + 4);
                    // A reading that points outside the sensor table is skipped rather than
                    // throwing.
                    if (sensIdx >= grpCount) continue;
                    double val = view.ReadDouble(o + 284);
                    if (double.IsNaN(val) || double.IsInfinity(val)) continue;   // leitura sem dados
                    string label = Str(o + 140, 128);
                    if (label.Length == 0) label = Str(o + 12, 128);
                    sensors[sensIdx].Items.Add(new Reading
                    {
                        Label = label, Unit = Str(o + 268, 16), Type = type,
                        Value = val, Min = view.ReadDouble(o + 292), Max = view.ReadDouble(o + 300)
                    });
                }
                var list = Tidy(sensors);
                // An empty result counts as no data, so Read moves on to WMI.
                return list.Count > 0 ? list : null;
            }
        }

        // -----------------------------------------------------------------
        // 2º LibreHardwareMonitor / OpenHardwareMonitor
        // -----------------------------------------------------------------
        private static List<Group> FromWmi(string ns)
        {
            // Any value that cannot be converted becomes 0 instead of aborting the whole query.
            double D(object o) { try { return Convert.ToDouble(o); } catch { return 0; } }

            var hw = new Dictionary<string, Group>(StringComparer.OrdinalIgnoreCase);
            // Each WMI enumeration is limited to 3 seconds.
            var opt = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(3) };
            using (var s = new ManagementObjectSearcher("root\\" + ns, "SELECT Identifier, Name, HardwareType FROM Hardware", opt))
            using (var all = s.Get())
            foreach (ManagementObject mo in all)
            using (mo)
            {
                string type = ((mo["HardwareType"] ?? "") + "").ToLowerInvariant();
                string cat = type.StartsWith("cpu") ? "cpu" :
                             type.StartsWith("gpu") ? "gpu" :
                             type == "memory" ? "ram" :
                             (type == "storage" || type == "hdd") ? "disco" :
                             (type == "motherboard" || type == "superio" || type == "embeddedcontroller") ? "placa" : "outros";
                // Devices are keyed by Identifier, which sensors reference through Parent; a
                // repeated Identifier replaces the earlier group.
                hw[((mo["Identifier"] ?? "") + "")] = new Group { Name = ((mo["Name"] ?? "") + ""), Cat = cat };
            }
            if (hw.Count == 0) return null;

            using (var s = new ManagementObjectSearcher("root\\" + ns, "SELECT Name, Value, Min, Max, SensorType, Parent FROM Sensor", opt))
            using (var all = s.Get())
            foreach (ManagementObject mo in all)
            using (mo)
            {
                Group g;
                // Sensors whose parent device was not listed have no group and are skipped.
                if (!hw.TryGetValue(((mo["Parent"] ?? "") + ""), out g)) continue;
                string st = ((mo["SensorType"] ?? "") + "");
                int type; string unit;
                // Only these six sensor types are kept, each with a fixed unit; other types are
                // skipped.
                if (st == "Temperature") { type = Temp; unit = "°C"; }
                else if (st == "Voltage") { type = Volt; unit = "V"; }
                else if (st == "Fan") { type = Fan; unit = "RPM"; }
                else if (st == "Power") { type = Power; unit = "W"; }
                else if (st == "Clock") { type = Clock; unit = "MHz"; }
                else if (st == "Load") { type = Usage; unit = "%"; }
                else continue;
                g.Items.Add(new Reading
                {
                    Label = ((mo["Name"] ?? "") + ""), Unit = unit, Type = type,
                    Value = D(mo["Value"]), Min = D(mo["Min"]), Max = D(mo["Max"])
                });
            }
            var list = Tidy(hw.Values);
            return list.Count > 0 ? list : null;
        }

        // -----------------------------------------------------------------
        // 3º fallback: termômetros térmicos do Windows + SMART
        // -----------------------------------------------------------------
        private static List<Group> FromWindows()
        {
            var groups = new List<Group>();
            var t = (double?)null;
            var g = (double?)null;
            // Each native sensor is tried separately, so a failing CPU read still lets the GPU
            // temperature through.
            try { t = NativeSensors.CpuTemp(); } catch { }
            try { g = NativeSensors.GpuTemp(); } catch { }
            if (t.HasValue) groups.Add(new Group { Cat = "cpu", Name = "Processador",
                Items = { new Reading { Label = "Processador", Unit = "°C", Type = Temp, Value = t.Value, Min = t.Value, Max = t.Value } } });
            if (g.HasValue) groups.Add(new Group { Cat = "gpu", Name = "Placa de vídeo",
                Items = { new Reading { Label = "Placa de vídeo", Unit = "°C", Type = Temp, Value = g.Value, Min = g.Value, Max = g.Value } } });

            // The slow disk query runs at most once per 60 s, on a background task, so this call
            // returns only cached disk data. The first call therefore has no disk groups. _disksAt
            // is set in finally, so a failed query also waits 60 s.
            if (!_disksBusy && (DateTime.Now - _disksAt).TotalSeconds > 60)
            {
                _disksBusy = true;
                System.Threading.Tasks.Task.Run(() =>
                {
                    try { _disks = Health.Disks(); }
                    catch { }
                    finally { _disksAt = DateTime.Now; _disksBusy = false; }
                });
            }
            // Taking a local reference means a background replacement of _disks cannot change the
            // list during iteration.
            List<DiskHealth> disks = _disks;
            if (disks != null)
                foreach (DiskHealth d in disks.Where(x => x.Temperature != null))
                    groups.Add(new Group { Cat = "disco", Name = d.Name,
                        Items = { new Reading { Label = "Temperatura", Unit = "°C", Type = Temp,
                                                Value = d.Temperature.Value, Min = d.Temperature.Value, Max = d.Temperature.Value } } });

            return groups;
        }
        /// <summary>
        /// Starting at MinValue makes the first FromWindows call launch a disk query.
        /// </summary>
        private static DateTime _disksAt = DateTime.MinValue;
        private static volatile bool _refreshing;     // leitura em background do Peek() em andamento
        private static List<DiskHealth> _disks;       // cache de Health.Disks(), atualizado em segundo plano
        /// <summary>
        /// Set while a disk query is running, so that no second query starts alongside it.
        /// </summary>
        private static bool _disksBusy;
    }
}
