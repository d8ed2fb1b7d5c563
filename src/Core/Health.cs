/*
 * Gathers machine health data by running system tools and reading the registry. Disk status and
 * wear come from one PowerShell query, battery capacity from a powercfg XML report, and the
 * heaviest processes from two CPU-time samples taken a second apart. Installed programs come from
 * the Uninstall registry keys. InstalledPrograms serves both the program list and StillInstalled,
 * which scans again after Uninstall has run the program's own uninstall command through cmd.
 * Several queries catch their failures and return null, or skip the item, rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Cylelix.Core
{
    /// <summary>
    /// Saúde do hardware, processos pesados, relatórios e programas instalados.
    ///
    /// SMART/temperatura: Get-PhysicalDisk + Get-StorageReliabilityCounter via PowerShell, com limite de 60 s.
    /// </summary>
    public static class Health
    {
        // -----------------------------------------------------------------
        // Discos físicos
        // -----------------------------------------------------------------
        /// <summary>
        /// SMART dos discos via Storage Reliability Counters.
        /// </summary>
        public static List<DiskHealth> Disks()
        {
            // Só os campos que precisamos, separados por '|', uma linha por disco.
            ShellResult r = Shell.PowerShell(
                "Get-PhysicalDisk | ForEach-Object { $r = $_ | Get-StorageReliabilityCounter -ErrorAction SilentlyContinue; " +
                "'{0}|{1}|{2}|{3}|{4}|{5}' -f $_.FriendlyName, $_.MediaType, $_.HealthStatus, $_.Size, $r.Temperature, $r.Wear }",
                null, 60000);

            var list = new List<DiskHealth>();

            // Splitting on both CR and LF, with empty entries removed, yields one entry per disk
            // whatever the line-ending style.
            string[] lines = r.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string lineRaw in lines)
            {
                string[] f = lineRaw.Split('|');
                // Lines with fewer than the six expected fields are dropped silently.
                if (f.Length >= 6)
                {
                    string health = f[2].Trim();
                    // The status is matched both as a name and as a number, so either textual form
                    // maps to the same label; anything else becomes "Desconhecido".
                    string status = health == "Healthy" || health == "0" ? "Saudável" :
                                    health == "Warning" || health == "1" ? "Atenção" :
                                    health == "Unhealthy" || health == "2" ? "Com defeito" : "Desconhecido";

                    // Size falls back to 0 when unparsable. A blank temperature, printed when the
                    // reliability counter is missing, becomes null, as does any value of 0 or
                    // below, so HwSensors skips that disk. Wear is null only when it does not
                    // parse.
                    list.Add(new DiskHealth
                    {
                        Name = f[0].Trim(),
                        Type = (f[1].Trim() == "SSD" || f[1].Trim() == "4") ? "SSD" :
                               (f[1].Trim() == "HDD" || f[1].Trim() == "3") ? "HD" : "Disco",
                        Status = status,
                        Size = long.TryParse(f[3].Trim(), out long sz) ? sz : 0,
                        Temperature = int.TryParse(f[4].Trim(), out int t) && t > 0 ? (int?)t : null,
                        Wear = int.TryParse(f[5].Trim(), out int wv) ? (int?)wv : null
                    });
                }
            }
            return list;
        }

        // -----------------------------------------------------------------
        // Bateria
        // -----------------------------------------------------------------
        /// <summary>
        /// Capacidade da bateria via relatório XML do powercfg; null quando não há capacidade de projeto.
        /// </summary>
        public static BatteryHealth Battery()
        {
            // The file name is fixed, so every call writes to the same temp file; the finally
            // block deletes it on every exit path, including the early null return.
            string path = Path.Combine(Path.GetTempPath(), "cylelix-bateria.xml");
            try
            {
                // O XML traz a capacidade de projeto e a carga máxima atual, que é o que indica o desgaste de verdade
                if (!Shell.Run(Shell.Exe("powercfg.exe"), $"/batteryreport /xml /output \"{path}\"",
                               null, 60000).Ok || !File.Exists(path))
                    return null;

                // Get takes the first run of digits between the opening and closing tag, and
                // returns 0 when the tag is absent. For example, DesignCapacity 50000 and
                // FullChargeCapacity 42000 become Design 50000 and Full 42000. A digit run too
                // long for a long throws, and the outer catch turns that into null.
                string xml = File.ReadAllText(path);
                long Get(string tag)
                {
                    Match m = Regex.Match(xml, "<" + tag + ">(\\d+)</" + tag + ">");
                    return m.Success ? long.Parse(m.Groups[1].Value) : 0;
                }
                var b = new BatteryHealth
                {
                    Design = Get("DesignCapacity"),
                    Full = Get("FullChargeCapacity"),
                    Cycles = (int)Get("CycleCount")
                };
                // A Design of 0 means the tag was missing or empty, which is reported as no
                // battery.
                return b.Design > 0 ? b : null;
            }
            catch { return null; }
            finally { try { File.Delete(path); } catch { } }
        }

        /// <summary>
        /// Writes the HTML report to the user's desktop under a fixed name and opens it with the
        /// default handler. The powercfg result is not checked; only the file's existence decides
        /// whether anything is opened.
        /// </summary>
        public static void OpenBatteryReport()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                       "Relatorio-Bateria.html");
            Shell.Run(Shell.Exe("powercfg.exe"), $"/batteryreport /output \"{path}\"", null, 60000);
            if (File.Exists(path))
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        // -----------------------------------------------------------------
        // Processos pesados
        // -----------------------------------------------------------------
        /// <summary>
        /// Top processos por uso ponderado CPU/RAM (CPU medida entre duas amostras com 1 s de intervalo).
        /// </summary>
        public static List<HeavyProcess> HeavyProcesses(int top = 8)
        {
            // O uso de CPU real é a diferença do tempo de processador entre duas medições
            var baseline = new Dictionary<int, TimeSpan>();
            // Records each process's processor time by PID. Known games are left out here and
            // again in the second pass. Processes whose time cannot be read throw, and are simply
            // left without a baseline.
            foreach (Process p in Process.GetProcesses())
            {
                try { if (!GameMode.IsKnownGame(p.ProcessName)) baseline[p.Id] = p.TotalProcessorTime; } catch { }
                p.Dispose();
            }
            // The actual elapsed time is measured rather than assumed to be 1000 ms, because the
            // sleep can overshoot and would otherwise inflate the percentages.
            var sw = Stopwatch.StartNew();
            System.Threading.Thread.Sleep(1000);
            double window = sw.Elapsed.TotalMilliseconds;

            var byName = new Dictionary<string, HeavyProcess>(StringComparer.OrdinalIgnoreCase);
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    // PIDs 0 and 4 are the Idle and System pseudo-processes in Windows; the name
                    // checks below catch other kernel-side entries.
                    if (p.Id <= 4) continue;
                    string n = p.ProcessName;
                    if (n == "Idle" || n == "System" || n == "Memory Compression" || n == "Registry" ||
                        GameMode.IsKnownGame(n)) continue;

                    double cpu = 0;
                    // A process with no baseline, because it started during the sleep or its time
                    // was unreadable, gets 0 CPU but still contributes RAM. For example, 250 ms of
                    // processor time over a 1000 ms window on 4 logical processors gives 250 /
                    // 1000 / 4 × 100 = 6.25 %.
                    if (baseline.TryGetValue(p.Id, out TimeSpan t0))
                        cpu = (p.TotalProcessorTime - t0).TotalMilliseconds / window / Environment.ProcessorCount * 100.0;

                    // Instances sharing a name, compared case-insensitively, are merged into one
                    // entry whose RAM and CPU are summed.
                    if (!byName.TryGetValue(n, out HeavyProcess hp))
                        byName[n] = hp = new HeavyProcess { Name = n };
                    // Each instance's working set is truncated to whole MB before summing.
                    hp.RamMb += p.WorkingSet64 / 1048576;
                    hp.Cpu += cpu;
                }
                catch { }
                finally { p.Dispose(); }
            }

            // The score weights one CPU percent as 40 MB. A process at 500 MB and 10 % scores 500
            // + 400 = 900, ahead of one at 800 MB and 0 %.
            return byName.Values
                .OrderByDescending(h => h.RamMb + h.Cpu * 40.0)
                .Take(top)
                .ToList();
        }

        // -----------------------------------------------------------------
        // Programas instalados / desinstalação segura
        // -----------------------------------------------------------------
        public static List<InstalledProgram> InstalledPrograms()
        {
            // Keyed by display name, so the first hive scanned wins: 64-bit machine-wide, then
            // 32-bit, then the current user.
            var list = new Dictionary<string, InstalledProgram>(StringComparer.OrdinalIgnoreCase);

            // Any exception, including one from an odd value type in Convert, ends the scan of
            // that hive only; it is logged, and entries added before it stay.
            void Scan(RegistryHive hive, RegistryView view, string path)
            {
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                    using (RegistryKey root = baseKey.OpenSubKey(path))
                    {
                        if (root == null) return;
                        foreach (string sub in root.GetSubKeyNames())
                        using (RegistryKey k = root.OpenSubKey(sub))
                        {
                            if (k == null) continue;
                            string name = (k.GetValue("DisplayName") as string ?? "").Trim();
                            string uninstall = k.GetValue("UninstallString") as string;
                            // An entry without both a display name and an uninstall command cannot
                            // be shown or removed, so it is skipped.
                            if (name.Length == 0 || string.IsNullOrEmpty(uninstall)) continue;

                            // Entradas de sistema e de atualização não devem ser removidas por aqui
                            if (Convert.ToInt32(k.GetValue("SystemComponent") ?? 0) == 1) continue;
                            if (k.GetValue("ParentKeyName") != null) continue;
                            if (k.GetValue("ReleaseType") != null) continue;
                            if (list.ContainsKey(name)) continue;

                            list[name] = new InstalledProgram
                            {
                                Name = name,
                                Publisher = (k.GetValue("Publisher") as string ?? "").Trim(),
                                Version = (k.GetValue("DisplayVersion") as string ?? "").Trim(),
                                UninstallString = uninstall,
                                QuietUninstall = k.GetValue("QuietUninstallString") as string,
                                InstallDate = k.GetValue("InstallDate") as string,
                                SizeKb = Convert.ToInt64(k.GetValue("EstimatedSize") ?? 0L)
                            };
                        }
                    }
                }
                catch (Exception ex) { Log.Error("Ler programas instalados", ex); }
            }

            Scan(RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            Scan(RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            Scan(RegistryHive.CurrentUser, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");

            // Largest estimated size first; ties, including all the entries with no size (0), fall
            // back to alphabetical order.
            return list.Values.OrderByDescending(p => p.SizeKb).ThenBy(p => p.Name).ToList();
        }

        public static void Uninstall(InstalledProgram p)
        {
            // Environment variables such as %ProgramFiles% are expanded before the whole command
            // is passed to cmd /c inside one pair of quotes.
            string cmd = Environment.ExpandEnvironmentVariables(p.UninstallString.Trim());
            Log.Info("Desinstalando: " + p.Name);

            var psi = new ProcessStartInfo(Shell.Exe("cmd.exe"), "/c \"" + cmd + "\"") { UseShellExecute = false, CreateNoWindow = true };
            using (Process proc = Process.Start(psi))
            {
                if (proc == null) return;
                // 30 × 60 × 1000 = 1,800,000 ms, so the wait gives up after 30 minutes. The exit
                // code is not read; StillInstalled is the way to check the outcome.
                proc.WaitForExit(30 * 60 * 1000);
            }
        }

        public static bool StillInstalled(InstalledProgram p)
        {
            // Runs a full scan of all three hives again and matches only on display name, ignoring
            // case.
            return InstalledPrograms().Any(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
