/*
 * Reads hardware, OS and live load figures for display. Memory and CPU load come from Win32 calls,
 * OS and CPU names from the registry, and the last boot duration from the diagnostics event log.
 * Hardware and restore point details come from WMI queries, each wrapped in Wmi.Guard with a time
 * limit and a fallback value. CpuPercent keeps the previous system times in static fields, so each
 * call reports load over the interval since the previous call. Snapshot packs a handful of these
 * figures into a semicolon-separated line and parses it back.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Cylelix.Core
{
    /// <summary>
    /// Sizes are in megabytes. UsedMb is derived, e.g. 16384 total minus 6144 available gives
    /// 10240.
    /// </summary>
    public struct MemInfo
    {
        public ulong TotalMb;
        public ulong AvailMb;
        public int LoadPercent;
        public ulong UsedMb { get { return TotalMb - AvailMb; } }
    }

    public static class SysInfo
    {
        /// <summary>
        /// Zero until CpuPercent first succeeds, so that first call measures over everything
        /// GetSystemTimes has counted.
        /// </summary>
        static long _lastIdle, _lastKernel, _lastUser;

        public static MemInfo Memory()
        {
            var s = new Native.MEMORYSTATUSEX();
            // A failing call yields an all-zero MemInfo.
            try { Native.GlobalMemoryStatusEx(s); }
            catch { return new MemInfo(); }
            // Integer division by 1 MiB truncates, e.g. 1.9 MiB reports as 1.
            return new MemInfo { TotalMb = s.ullTotalPhys / (1024 * 1024), AvailMb = s.ullAvailPhys / (1024 * 1024), LoadPercent = (int)s.dwMemoryLoad };
        }

        // Delta do GetSystemTimes entre chamadas.
        public static int CpuPercent()
        {
            long idle, kernel, user;
            // On failure the stored times are not updated, so the next successful call spans the
            // longer interval.
            try { if (!Native.GetSystemTimes(out idle, out kernel, out user)) return 0; } catch { return 0; }
            long dIdle = idle - _lastIdle, dk = kernel - _lastKernel, du = user - _lastUser;
            _lastIdle = idle; _lastKernel = kernel; _lastUser = user;
            // kernel já inclui o idle
            long total = dk + du;
            // A zero delta, such as two calls within one timer tick, returns 0 instead of dividing
            // by zero.
            if (total <= 0) return 0;
            // For example, dk=800 (600 of it idle) and du=200 give total 1000 and busy
            // (1000−600)×100/1000 = 40.
            int busy = (int)Math.Round((total - dIdle) * 100.0 / total);
            return Math.Max(0, Math.Min(100, busy));
        }

        public static DriveInfo SystemDrive
        {
            // Root of the Windows folder's path, for example "C:\\".
            get { return new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))); }
        }

        public static TimeSpan Uptime
        {
            // Milliseconds since boot from GetTickCount64; zero if the call throws.
            get { try { return TimeSpan.FromMilliseconds(Native.GetTickCount64()); } catch { return TimeSpan.Zero; } }
        }

        public static string OsName()
        {
            string prod = Reg.Get(Hive.HKLM, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName") as string ?? "Windows";
            // O Windows 11 mantém "Windows 10" no registro.
            int build = TweakCatalog.WindowsBuild;
            // Builds from 22000 up are Windows 11.
            if (build >= 22000) prod = prod.Replace("Windows 10", "Windows 11");
            // DisplayVersion is preferred, then ReleaseId. If neither exists, only the build
            // number is shown.
            string ver = Reg.Get(Hive.HKLM, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion") as string
                      ?? Reg.Get(Hive.HKLM, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId") as string;
            return ver == null ? prod + " (build " + build + ")" : prod + " " + ver + " (build " + build + ")";
        }

        public static string CpuName()
        {
            string n = Reg.Get(Hive.HKLM, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString") as string ?? "Processador";
            // ProcessorCount is the number of logical processors.
            return n.Trim() + " · " + Environment.ProcessorCount + " threads";
        }

        public static string GpuNames()
        {
            return Wmi.Guard(() => GpuNamesRaw(), "—", 6000, "placa de vídeo");
        }

        static string GpuNamesRaw()
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                {
                    // Drops blank names, names containing "Basic Display" or "Remote", and
                    // duplicates, then joins the rest with " + ".
                    var names = s.Get().Cast<ManagementObject>().Select(o => ((o["Name"] as string) ?? "").Trim())
                        .Where(n => n.Length > 0 && !n.Contains("Basic Display") && !n.Contains("Remote")).Distinct().ToList();
                    return names.Count == 0 ? "—" : string.Join(" + ", names);
                }
            }
            catch { return "—"; }
        }

        public static double? LastBootMs()
        {
            return Wmi.Guard(() => LastBootMsRaw(), (double?)null, 8000, "tempo de boot");
        }

        static double? LastBootMsRaw()
        {
            try
            {
                // ReverseDirection makes the first event read the newest ID 100 entry. Its
                // BootTime data field is pulled from the event XML and parsed invariantly.
                var q = new EventLogQuery("Microsoft-Windows-Diagnostics-Performance/Operational", PathType.LogName,
                                          "*[System[(EventID=100)]]") { ReverseDirection = true };
                using (var r = new EventLogReader(q))
                using (var ev = r.ReadEvent())
                {
                    if (ev == null) return null;
                    var m = Regex.Match(ev.ToXml(), "<Data Name=['\"]BootTime['\"]>(\\d+)</Data>");
                    if (m.Success) return double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                }
            }
            catch { }
            return null;
        }

        // Consulta WMI de um único objeto, com teto de tempo.
        static string WmiFirst(string scope, string query, Func<ManagementObject, string> f)
        {
            // Falls back to null with no label, so callers supply their own default.
            return Wmi.Guard(() => WmiFirstRaw(scope, query, f), null, 6000, null);
        }
        static string WmiFirstRaw(string scope, string query, Func<ManagementObject, string> f)
        {
            try
            {
                // Only the first returned object is used; an empty result gives null.
                using (var s = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(query)))
                    foreach (ManagementObject o in s.Get())
                        return f(o);
            }
            catch { }
            return null;
        }

        public static int RestorePointCount()
        {
            // Failures and timeouts also give 0, which looks the same as having no restore points.
            return Wmi.Guard(() => RestorePointCountRaw(), 0, 8000, "pontos de restauração");
        }

        static int RestorePointCountRaw()
        {
            try
            {
                // O namespace SystemRestore fica em root\default.
                using (var s = new ManagementObjectSearcher(new ManagementScope(@"\\.\root\default"),
                    new ObjectQuery("SELECT SequenceNumber FROM SystemRestore")))
                    return s.Get().Count;
            }
            catch { return 0; }
        }

        public static string Motherboard()
        {
            return WmiFirst(@"\\.\root\cimv2", "SELECT Manufacturer, Product FROM Win32_BaseBoard",
                        o => ((o["Manufacturer"] as string) + " " + (o["Product"] as string)).Trim()) ?? "—";
        }

        public static Tuple<int, double> CpuCoresClock()
        {
            return Wmi.Guard(() => CpuCoresClockRaw(), Tuple.Create(0, 0.0), 6000, "processador");
        }

        static Tuple<int, double> CpuCoresClockRaw()
        {
            // Cores are summed across all processor objects, while clock is the highest
            // MaxClockSpeed converted from MHz, e.g. 3600 becomes 3.6 GHz.
            int cores = 0; double ghz = 0;
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT NumberOfCores, MaxClockSpeed FROM Win32_Processor"))
                    foreach (ManagementObject o in s.Get())
                    {
                        cores += Convert.ToInt32(o["NumberOfCores"]);
                        ghz = Math.Max(ghz, Convert.ToDouble(o["MaxClockSpeed"]) / 1000.0);
                    }
            }
            catch { }
            return Tuple.Create(cores, ghz);
        }

        public static string Disks()
        {
            return Wmi.Guard(() => DisksRaw(), "—", 6000, "discos");
        }

        static string DisksRaw()
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Model, Size FROM Win32_DiskDrive"))
                    return string.Join(" + ", s.Get().Cast<ManagementObject>().Select(o =>
                    {
                        // Sizes use decimal gigabytes, so 512110190592 bytes shows as 512 GB. A
                        // missing size omits the bracket.
                        long size = o["Size"] == null ? 0 : Convert.ToInt64(o["Size"]);
                        return ((o["Model"] as string) ?? "Disco").Trim() + (size > 0 ? " (" + (size / 1000000000) + " GB)" : "");
                    }));
            }
            catch { return "—"; }
        }

        // 0–100, do contador PhysicalDisk (total). Fração de tempo ocupado com I/O.
        public static int DiskBusyPercent()
        {
            int idle;
            string v = WmiFirst(@"\\.\root\cimv2", "SELECT PercentIdleTime FROM Win32_PerfFormattedData_PerfDisk_PhysicalDisk WHERE Name='_Total'",
                            o => o["PercentIdleTime"] == null ? null : o["PercentIdleTime"].ToString());
            // An unparsable or missing value reads as 0% busy.
            if (!int.TryParse(v, out idle)) return 0;
            // For example, PercentIdleTime 85 gives 15; the result is clamped to 0–100.
            return Math.Max(0, Math.Min(100, 100 - idle));
        }

        // Soma de bytes (recebidos + enviados) das interfaces ativas — serve de delta.
        public static long NetBytes()
        {
            // Counts IPv4 statistics of interfaces that are up and not loopback. The totals are
            // cumulative, so callers subtract two readings.
            long total = 0;
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                    if (ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        var st = ni.GetIPv4Statistics();
                        total += st.BytesReceived + st.BytesSent;
                    }
            }
            catch { }
            return total;
        }

        public static int ProcessCount()
        {
            // Each Process is disposed at once, since only the count is needed.
            var ps = System.Diagnostics.Process.GetProcesses();
            foreach (var p in ps) p.Dispose();
            return ps.Length;
        }

        public static int RunningServices()
        {
            try
            {
                var svcs = System.ServiceProcess.ServiceController.GetServices();
                // A service whose status cannot be read counts as not running.
                int n = svcs.Count(s => { try { return s.Status == System.ServiceProcess.ServiceControllerStatus.Running; } catch { return false; } });
                foreach (var s in svcs) s.Dispose();
                return n;
            }
            catch { return 0; }
        }
    }

    // Fotos do estado do sistema, para mostrar tendência (antes/depois).
    public sealed class Snapshot
    {
        public DateTime Date;
        public double BootMs;
        public long RamUsedMb;
        public int Processes;
        public int Services;
        public int StartupApps;
        public long FreeDiskMb;

        /// <summary>
        /// Fields go out in a fixed order, invariant date and boot time, that Parse reads by
        /// position.
        /// </summary>
        public string Serialize()
        {
            return string.Join(";", new[] {
                Date.ToString("o", CultureInfo.InvariantCulture), BootMs.ToString(CultureInfo.InvariantCulture),
                RamUsedMb.ToString(), Processes.ToString(), Services.ToString(), StartupApps.ToString(), FreeDiskMb.ToString() });
        }

        /// <summary>
        /// Returns null for fewer than seven fields. A malformed number or date throws to the
        /// caller.
        /// </summary>
        public static Snapshot Parse(string line)
        {
            var p = line.Split(';');
            if (p.Length < 7) return null;
            return new Snapshot
            {
                Date = DateTime.Parse(p[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                BootMs = double.Parse(p[1], CultureInfo.InvariantCulture),
                RamUsedMb = long.Parse(p[2]), Processes = int.Parse(p[3]), Services = int.Parse(p[4]),
                StartupApps = int.Parse(p[5]), FreeDiskMb = long.Parse(p[6])
            };
        }
    }
}
