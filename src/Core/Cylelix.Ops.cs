/*
 * Gathers a set of Windows security checks and live performance readings for display, and grades
 * ping measurements. PcSecurity.RunAll calls eight private checks in a fixed order. Each check
 * reads HKLM registry values through R and Dw, or queries WMI through Query, and turns what it
 * finds into one SecCheck with a state, a detail text and, when something is off, a Fix hint. Perf
 * holds one PDH query handle with disk and GPU counters for as long as the object lives. Callers
 * call Sample before reading DiskPercent or GpuPercent, and call Dispose to close the query.
 * PingResult derives loss, a dead flag and a quality label from the counts and times stored in it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Cylelix.Core
{
    public static class PcSecurity
    {
        /// <summary>
        /// Each check runs in its own try, so a check that throws is logged and skipped while the
        /// others still report. The result list follows the order of the checks array, minus any
        /// that throw or return null.
        /// </summary>
        public static List<SecCheck> RunAll()
        {
            var list = new List<SecCheck>();
            // Delegates are used so that one loop can apply the same try/catch and null filter to
            // every check.
            Func<SecCheck>[] checks = { Antivirus, Firewall, Updates, Uac, SmartScreen, SecureBoot, Tpm, RemoteDesktop };
            foreach (Func<SecCheck> check in checks)
            {
                try
                {
                    var item = check();
                    if (item != null) list.Add(item);
                }
                catch (Exception ex) { Log.Warn("Segurança: " + ex.Message); }
            }
            return list;
        }

        private static object R(string path, string name)
        {
            // Every registry read in this class goes to HKLM; none of the checks look at per-user
            // values.
            return Reg.Get(Hive.HKLM, path, name);
        }

        /// <summary>
        /// Returns a value only when the registry value comes back boxed as an int, as a DWORD
        /// does. Strings, missing values and any other type give null, which callers replace with a
        /// default through ??.
        /// </summary>
        private static int? Dw(string path, string name)
        {
            var v = R(path, name);
            return v is int ? (int?)v : null;
        }

        private static List<ManagementBaseObject> Query(string scope, string q)
        {
            // The results are copied into a list inside the using block, so the searcher can be
            // disposed before the caller walks the items. Wmi.Guard receives this delegate
            // together with an empty list, 8000 and a label.
            return Wmi.Guard(delegate
            {
                var items = new List<ManagementBaseObject>();
                using (var s = new ManagementObjectSearcher(scope, q))
                {
                    foreach (ManagementBaseObject o in s.Get()) items.Add(o);
                }
                return items;
            }, new List<ManagementBaseObject>(), 8000, "segurança");
        }

        private static SecCheck Antivirus()
        {
            var c = new SecCheck { Id = "av", Title = "Antivírus", OpenTarget = "windowsdefender://threat" };
            // No products reported is treated as unknown rather than bad, since it only means
            // SecurityCenter2 returned nothing.
            var avs = Query(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct");
            if (avs.Count == 0)
            {
                c.State = SecState.Unknown;
                c.Detail = "O Windows não informou nenhum antivírus. Abra a Segurança do Windows para conferir.";
                return c;
            }
            // A product counts as switched on when bits 12 to 15 of productState equal 1. For
            // example, 0x1010 gives (0x1010 >> 12) & 0xF = 1, so it is active.
            var active = avs.Where(o => ((Convert.ToInt32(o["productState"]) >> 12) & 0xF) == 1).ToList();
            if (active.Count == 0)
            {
                c.State = SecState.Bad;
                c.Detail = "Nenhum antivírus está ligado (" + string.Join(", ", avs.Select(o => o["displayName"])) + "). O PC está sem proteção contra vírus.";
                c.Fix = "Ligue a proteção em tempo real na Segurança do Windows.";
                return c;
            }
            string names = string.Join(", ", active.Select(o => o["displayName"]).Distinct());
            // Definitions count as outdated when bits 4 to 7 are not zero. The result is Warn only
            // if all active products have outdated definitions; for example 0x1010 gives 1 there,
            // so if it is the only active product the state is Warn. One current product is enough
            // for Ok.
            bool stale = active.All(o => ((Convert.ToInt32(o["productState"]) >> 4) & 0xF) != 0);
            c.State = stale ? SecState.Warn : SecState.Ok;
            c.Detail = stale ? names + " está ligado, mas as definições de vírus estão desatualizadas." : names + " está ligado e atualizado.";
            if (stale) c.Fix = "Abra o antivírus e clique em atualizar (ou rode o Windows Update).";
            return c;
        }

        private static SecCheck Firewall()
        {
            var c = new SecCheck { Id = "fw", Title = "Firewall", OpenTarget = "windowsdefender://network" };
            // For each profile, the policy value wins over the local firewall setting, and a
            // profile with neither value is taken as on (1). Only profiles whose final value is
            // exactly 0 are listed as off, by their display name.
            var off = new[] { Tuple.Create("DomainProfile", "domínio"), Tuple.Create("StandardProfile", "particular"), Tuple.Create("PublicProfile", "pública") }
                .Where(n => (Dw(@"SOFTWARE\Policies\Microsoft\WindowsFirewall\" + n.Item1, "EnableFirewall")
                    ?? Dw(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + n.Item1, "EnableFirewall") ?? 1) == 0)
                .Select(n => n.Item2).ToList();
            var thirdRaw = Query(@"root\SecurityCenter2", "SELECT displayName, productState FROM FirewallProduct");
            // Active third-party firewalls use the same bit 12 to 15 test as antivirus products.
            var third = thirdRaw.Where(o => ((Convert.ToInt32(o["productState"]) >> 12) & 0xF) == 1)
                .Select(o => o["displayName"].ToString()).ToList();

            // The branch order matters. All Windows profiles on gives Ok at once. Otherwise any
            // active third-party firewall still gives Ok. Only when neither applies is the state
            // Warn, or Bad when all three profiles are off.
            if (off.Count == 0)
            {
                c.State = SecState.Ok;
                c.Detail = "O Firewall do Windows está ligado em todas as redes.";
            }
            else if (third.Count > 0)
            {
                c.State = SecState.Ok;
                c.Detail = "Protegido pelo firewall de " + string.Join(", ", third) + ".";
            }
            else
            {
                c.State = off.Count == 3 ? SecState.Bad : SecState.Warn;
                c.Detail = "Firewall desligado na rede " + string.Join(", ", off) + ". Outros aparelhos da rede podem tentar acessar o seu PC.";
                c.Fix = "Ligue o firewall em todas as redes.";
            }
            return c;
        }

        private static SecCheck Updates()
        {
            var c = new SecCheck { Id = "wu", Title = "Atualizações do Windows", OpenTarget = "ms-settings:windowsupdate", OpenLabel = "Abrir Windows Update" };
            var last = DateTime.MinValue;
            // Looks for the newest install date among all installed updates. Entries with empty
            // dates, unparsable text or dates more than a day in the future are ignored.
            foreach (ManagementBaseObject o in Query(@"root\cimv2", "SELECT InstalledOn FROM Win32_QuickFixEngineering"))
            {
                string s = o["InstalledOn"] as string;
                if (string.IsNullOrEmpty(s)) continue;
                DateTime d;
                // The two US month/day formats are tried first, and a general invariant-culture
                // parse is tried after them.
                if ((DateTime.TryParseExact(s, new[] { "M/d/yyyy", "MM/dd/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                     || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                    && d > last && d <= DateTime.Now.AddDays(1)) last = d;
            }
            // DateTime.MinValue stays the marker for nothing usable found, which gives Unknown
            // instead of a huge day count.
            if (last == DateTime.MinValue)
            {
                c.State = SecState.Unknown;
                c.Detail = "Não foi possível ver a data da última atualização.";
                return c;
            }
            int days = (int)(DateTime.Now - last).TotalDays;
            // The age is the number of whole days, rounded down. Up to 45 days is Ok, 46 to 90 is
            // Warn and above 90 is Bad; an update installed 60 days ago gives Warn with the Fix
            // text.
            c.State = days <= 45 ? SecState.Ok : days <= 90 ? SecState.Warn : SecState.Bad;
            c.Detail = "Última atualização instalada em " + last.ToString("dd/MM/yyyy") + (days == 0 ? " (hoje)." : " (há " + days + " dias).");
            if (c.State != SecState.Ok) c.Fix = "Atualizações corrigem falhas de segurança. Rode o Windows Update.";
            return c;
        }

        private static SecCheck Uac()
        {
            var c = new SecCheck { Id = "uac", Title = "Controle de Conta de Usuário (UAC)", OpenTarget = Shell.Exe("UserAccountControlSettings.exe") };
            // A missing EnableLUA is treated as 1 (on), and a missing ConsentPromptBehaviorAdmin
            // as 5. UAC is Ok only when both are non-zero, so a prompt behaviour of 0 alone makes
            // it Bad.
            bool on = (Dw(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA") ?? 1) != 0;
            bool prompt = (Dw(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "ConsentPromptBehaviorAdmin") ?? 5) != 0;
            c.State = on && prompt ? SecState.Ok : SecState.Bad;
            c.Detail = c.State == SecState.Ok
                ? "Ligado: programas precisam da sua permissão para mexer no sistema."
                : "Desligado: qualquer programa pode mexer no sistema sem perguntar.";
            if (c.State != SecState.Ok) c.Fix = "Deixe o controle pelo menos no nível padrão.";
            return c;
        }

        private static SecCheck SmartScreen()
        {
            var c = new SecCheck { Id = "ss", Title = "SmartScreen", OpenTarget = "windowsdefender://appbrowser" };
            int? pol = Dw(@"SOFTWARE\Policies\Microsoft\Windows\System", "EnableSmartScreen");
            string exp = R(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", "SmartScreenEnabled") as string;
            // SmartScreen counts as off when the policy value is 0 or the Explorer value is the
            // text Off in any letter case. A missing policy value does not count as off.
            bool off = (pol.HasValue && pol.Value == 0) || string.Equals(exp, "Off", StringComparison.OrdinalIgnoreCase);
            c.State = off ? SecState.Warn : SecState.Ok;
            c.Detail = off
                ? "Desligado: o Windows não avisa antes de abrir arquivos e sites perigosos."
                : "Ligado: o Windows avisa antes de abrir arquivos e sites perigosos.";
            return c;
        }

        private static SecCheck SecureBoot()
        {
            var v = Dw(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled");
            var c = new SecCheck { Id = "sb", Title = "Inicialização Segura (Secure Boot)",
                                   OpenTarget = "windowsdefender://devicesecurity", OpenLabel = "Ver segurança do dispositivo" };
            // A missing UEFISecureBootEnabled value is read as a legacy BIOS boot. Both this case
            // and any value other than 1 fall through to the Fix text below.
            if (!v.HasValue)
            {
                c.State = SecState.Warn;
                c.Detail = "O PC está no modo antigo (BIOS/Legacy), sem Inicialização Segura.";
            }
            else if (v.Value == 1)
            {
                c.State = SecState.Ok;
                c.Detail = "Ligada: o Windows só inicia com componentes confiáveis.";
                // Returns early so that the Ok case never gets a Fix text.
                return c;
            }
            else { c.State = SecState.Warn; c.Detail = "Desligada."; }
            c.Fix = "Ela é ligada na BIOS do PC. Alguns jogos com anti-cheat (como Valorant e Battlefield 6) exigem Secure Boot no Windows 11.";
            return c;
        }

        private static SecCheck Tpm()
        {
            var c = new SecCheck { Id = "tpm", Title = "Chip de segurança (TPM)",
                                   OpenTarget = "windowsdefender://devicesecurity", OpenLabel = "Ver segurança do dispositivo" };
            var list = Query(@"root\CIMV2\Security\MicrosoftTpm", "SELECT IsEnabled_InitialValue, SpecVersion FROM Win32_Tpm");
            // Only the first TPM instance returned is looked at. An empty result, including a
            // failed WMI query, is reported as no TPM.
            ManagementBaseObject tpm = list.FirstOrDefault();
            if (tpm == null)
            {
                c.State = SecState.Warn;
                c.Detail = "Nenhum TPM ligado foi encontrado.";
                c.Fix = "Na BIOS, ligue o \"fTPM\" (AMD) ou \"PTT\" (Intel). O Windows 11 e alguns anti-cheats exigem TPM 2.0.";
                return c;
            }
            // A non-bool or missing IsEnabled_InitialValue counts as disabled.
            bool enabled = tpm["IsEnabled_InitialValue"] is bool && (bool)tpm["IsEnabled_InitialValue"];
            // SpecVersion is a comma-separated list and only its first entry is kept. For example
            // "2.0, 0, 1.38" gives "2.0", which starts with 2, so an enabled TPM is Ok. A 1.2
            // entry or an empty string gives Warn.
            string spec = ((tpm["SpecVersion"] as string) ?? "").Split(',')[0].Trim();
            c.State = enabled ? (spec.StartsWith("2") ? SecState.Ok : SecState.Warn) : SecState.Warn;
            c.Detail = enabled ? "TPM " + spec + " ligado." : "O TPM existe, mas está desligado.";
            if (c.State != SecState.Ok) c.Fix = "O Windows 11 e alguns anti-cheats exigem TPM 2.0 ligado (ajuste na BIOS).";
            return c;
        }

        private static SecCheck RemoteDesktop()
        {
            // A missing fDenyTSConnections is treated as 1, meaning connections denied, so only an
            // explicit 0 reports remote desktop as on.
            var v = Dw(@"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections") ?? 1;
            var c = new SecCheck { Id = "rdp", Title = "Acesso remoto (Área de Trabalho Remota)", OpenTarget = "ms-settings:remotedesktop" };
            c.State = v == 0 ? SecState.Warn : SecState.Ok;
            c.Detail = v == 0
                ? "Ligado: outros computadores podem se conectar a este PC."
                : "Desligado: ninguém se conecta ao seu PC pela Área de Trabalho Remota.";
            if (v == 0) c.Fix = "Se você não usa, desligue. É uma porta de entrada comum em ataques.";
            return c;
        }
    }

    // =====================================================================
    // Desempenho em tempo real (PDH do Windows + WMI)
    // =====================================================================

    public sealed class Perf : IDisposable
    {
        /// <summary>
        /// Only the status word and the double member of the native union are mapped. The double
        /// sits at offset 8 to match its 8-byte alignment in the native struct.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct PDH_FMT_COUNTERVALUE
        {
            [FieldOffset(0)] public uint CStatus;
            [FieldOffset(8)] public double doubleValue;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PDH_FMT_COUNTERVALUE_ITEM
        {
            public IntPtr szName;
            public PDH_FMT_COUNTERVALUE FmtValue;
        }

        private const uint PDH_FMT_DOUBLE = 0x00000200;
        /// <summary>
        /// Lets values above 100 pass through unchanged; Clamp keeps the returned percentage within
        /// 0 to 100 afterwards.
        /// </summary>
        private const uint PDH_FMT_NOCAP100 = 0x00008000;
        private const uint PDH_MORE_DATA = 0x800007D2;

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern uint PdhOpenQuery(string src, IntPtr user, out IntPtr query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern uint PdhAddEnglishCounter(IntPtr query, string path, IntPtr user, out IntPtr counter);
        [DllImport("pdh.dll")]
        private static extern uint PdhCollectQueryData(IntPtr query);
        [DllImport("pdh.dll")]
        private static extern uint PdhGetFormattedCounterValue(IntPtr counter, uint fmt, IntPtr type, out PDH_FMT_COUNTERVALUE value);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern uint PdhGetFormattedCounterArray(IntPtr counter, uint fmt, ref uint size, out uint count, IntPtr buffer);
        [DllImport("pdh.dll")]
        private static extern uint PdhCloseQuery(IntPtr query);

        /// <summary>
        /// The PDH query handle, valid from the constructor until Dispose. Zero means PDH could not
        /// be opened, and Sample and Dispose then do nothing.
        /// </summary>
        private IntPtr _query = IntPtr.Zero;
        private IntPtr _diskIdle = IntPtr.Zero;
        private IntPtr _gpu = IntPtr.Zero;
        /// <summary>
        /// Total of bytes received and sent at the last NetKBps call. A value of -1 means no
        /// baseline yet, so the next call returns 0.
        /// </summary>
        private long _lastNetBytes = -1;

        public Perf()
        {
            try
            {
                // If the query cannot be opened, the counters are never added and both handles
                // stay zero, so every reading returns 0.
                if (PdhOpenQuery(null, IntPtr.Zero, out _query) != 0) { _query = IntPtr.Zero; return; }
                // English counter paths are used so that the names do not depend on the system
                // language. A counter that fails to add is left zero, and the other counter still
                // works.
                if (PdhAddEnglishCounter(_query, @"\PhysicalDisk(_Total)\% Idle Time", IntPtr.Zero, out _diskIdle) != 0)
                    _diskIdle = IntPtr.Zero;
                if (PdhAddEnglishCounter(_query, @"\GPU Engine(*engtype_3D)\Utilization Percentage", IntPtr.Zero, out _gpu) != 0)
                    _gpu = IntPtr.Zero;
                // PDH needs two collections before a rate counter such as % Idle Time has a value.
                // This first sample means the first Sample call later can already produce a
                // reading.
                PdhCollectQueryData(_query);
            }
            catch { _query = IntPtr.Zero; }
        }

        /// <summary>
        /// True only when the GPU engine counter was added, so callers can hide GPU usage on
        /// systems without that counter.
        /// </summary>
        public bool HasGpu { get { return _gpu != IntPtr.Zero; } }

        /// <summary>Coleta os contadores (chamar logo antes de ler os valores).</summary>
        public void Sample()
        {
            // Does nothing when the query failed to open, and any exception from the collection is
            // ignored.
            if (_query == IntPtr.Zero) return;
            try { PdhCollectQueryData(_query); } catch { }
        }

        public int DiskPercent()
        {
            if (_diskIdle == IntPtr.Zero) return 0;
            try
            {
                PDH_FMT_COUNTERVALUE v;
                if (PdhGetFormattedCounterValue(_diskIdle, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, IntPtr.Zero, out v) != 0) return 0;
                // Busy time is 100 minus idle time; idle at 92.4 gives 7.6, which Clamp rounds to
                // 8.
                return Clamp(100.0 - v.doubleValue);
            }
            catch { return 0; }
        }

        public int GpuPercent()
        {
            if (_gpu == IntPtr.Zero) return 0;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                uint size = 0, count;
                // The first call passes no buffer and a size of 0, only to learn the required
                // buffer size. Any status other than PDH_MORE_DATA here means there is nothing to
                // read.
                uint st = PdhGetFormattedCounterArray(_gpu, PDH_FMT_DOUBLE, ref size, out count, IntPtr.Zero);
                if (st != PDH_MORE_DATA || size == 0) return 0;
                buffer = Marshal.AllocHGlobal((int)size);
                if (PdhGetFormattedCounterArray(_gpu, PDH_FMT_DOUBLE, ref size, out count, buffer) != 0) return 0;
                int itemSize = Marshal.SizeOf(typeof(PDH_FMT_COUNTERVALUE_ITEM));
                var perEngine = new Dictionary<string, double>();
                for (int i = 0; i < (int)count; i++)
                {
                    // Entries are read at fixed strides of the managed struct size from the start
                    // of the buffer. The name strings they point to also lie inside that buffer,
                    // so the buffer is freed only in finally.
                    var it = (PDH_FMT_COUNTERVALUE_ITEM)Marshal.PtrToStructure(buffer + i * itemSize, typeof(PDH_FMT_COUNTERVALUE_ITEM));
                    string name = Marshal.PtrToStringUni(it.szName) ?? "";
                    int li = name.IndexOf("luid_", StringComparison.OrdinalIgnoreCase);
                    // Engines are grouped by up to 28 characters starting at "luid_" in the
                    // instance name, and all names without that text share the key "x".
                    string key = li >= 0 ? name.Substring(li, Math.Min(name.Length - li, 28)) : "x";
                    double prev;
                    perEngine.TryGetValue(key, out prev);
                    perEngine[key] = prev + it.FmtValue.doubleValue;
                }
                // Within a group the engine values are summed, and the busiest group is returned.
                // For example, values 30 and 25 under one key and 10 under another give max(55,
                // 10) = 55.
                return perEngine.Count == 0 ? 0 : Clamp(perEngine.Values.Max());
            }
            catch { return 0; }
            finally { if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer); }
        }

        /// <summary>
        /// The cached list of interfaces that were up and not loopback at the last refresh, and the
        /// UTC time of that refresh.
        /// </summary>
        private NetworkInterface[] _nics;
        private DateTime _nicsAt = DateTime.MinValue;

        /// <summary>Velocidade total de rede em KB/s (recepção + envio, todas as interfaces ativas).</summary>
        public double NetKBps()
        {
            try
            {
                long total = 0;
                // The interface list is refreshed at most every 15 seconds. Interfaces that come
                // up in between are not counted until the refresh. When the refresh changes the
                // list, the totals no longer compare, so that call only stores a new baseline.
                if (_nics == null || (DateTime.UtcNow - _nicsAt).TotalSeconds > 15)
                {
                    var nics = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.OperationalStatus == OperationalStatus.Up
                                 && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToArray();
                    if (_nics != null && !nics.Select(n => n.Id).SequenceEqual(_nics.Select(n => n.Id))) _lastNetBytes = -1;
                    _nics = nics;
                    _nicsAt = DateTime.UtcNow;
                }
                foreach (var ni in _nics)
                {
                    // Only IPv4 statistics are summed. An interface whose statistics throw is
                    // skipped for this call only.
                    try { var st = ni.GetIPv4Statistics(); total += st.BytesReceived + st.BytesSent; }
                    catch { }
                }
                var now = DateTime.UtcNow;
                double kbps = 0;
                if (_lastNetBytes >= 0)
                {
                    double secs = (now - _lastNetTime).TotalSeconds;
                    // The rate is the byte delta divided by 1024 and by the elapsed seconds. For
                    // example, 2,048,000 bytes over 2 s gives 1000 KB/s. A drop in the total gives
                    // 0, not a negative rate.
                    if (secs > 0) kbps = Math.Max(0, (total - _lastNetBytes) / 1024.0 / secs);
                }
                _lastNetBytes = total;
                _lastNetTime = now;
                return kbps;
            }
            catch { return 0; }
        }

        /// <summary>
        /// UTC time of the last NetKBps call, used as the start of the next interval.
        /// </summary>
        private DateTime _lastNetTime = DateTime.MinValue;

        private static int Clamp(double v)
        {
            // Rounds to the nearest whole number, then limits it to 0 to 100; for example 104.6
            // becomes 100 and -3 becomes 0.
            return (int)Math.Max(0, Math.Min(100, Math.Round(v)));
        }

        public void Dispose()
        {
            // Closing the query also releases the counters added to it; only the query handle is
            // reset to zero here.
            if (_query != IntPtr.Zero)
            {
                try { PdhCloseQuery(_query); } catch { }
                _query = IntPtr.Zero;
            }
        }

        /// <summary>Frequência do processador em MHz (do registro).</summary>
        public static int CpuMhz()
        {
            // Reads the value for processor 0 only, and a missing value gives 0.
            object v = Reg.Get(Hive.HKLM, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "~MHz");
            return v != null ? Convert.ToInt32(v) : 0;
        }

        /// <summary>Núcleos físicos reais (hyper-thread conta como 1).</summary>
        public static int PhysicalCores()
        {
            // Hands the raw WMI count to Wmi.Guard together with 0 and 6000.
            return Wmi.Guard(PhysicalCoresRaw, 0, 6000);
        }

        private static int PhysicalCoresRaw()
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT NumberOfCores FROM Win32_Processor"))
                    return s.Get().Cast<ManagementObject>().Sum(o => Convert.ToInt32(o["NumberOfCores"]));
            }
            catch { return 0; }
        }

        /// <summary>Pontos de restauração existentes.</summary>
        public static int RestorePointCount()
        {
            return Wmi.Guard(RestorePointCountRaw, 0, 8000);
        }

        private static int RestorePointCountRaw()
        {
            try
            {
                using (var s = new ManagementObjectSearcher(@"root\default", "SELECT SequenceNumber FROM SystemRestore"))
                    return s.Get().Count;
            }
            catch { return 0; }
        }
    }

    // =====================================================================
    // Medidor de ping/latência
    // =====================================================================

    public sealed class PingTarget
    {
        public string Id;
        public string Name;
        public string Games;
        public string Host;
        public bool TcpOnly;
        /// <summary>
        /// Port used when this target is measured over TCP; it defaults to 443.
        /// </summary>
        public int TcpPort = 443;
    }

    public sealed class PingResult
    {
        public PingTarget Target;
        public double? Avg;       // ms
        public double? Min;
        public double? Max;
        public double? Jitter;    // ms
        public int Sent, Lost;
        public string Method = "";
        public double? Previous;
        public bool Intercepted;
        /// <summary>
        /// True only when at least one probe was sent and every probe was lost. With nothing sent,
        /// Dead stays false even though LossPct reports 100.
        /// </summary>
        public bool Dead { get { return Sent > 0 && Lost >= Sent; } }

        public double LossPct { get { return Sent == 0 ? 100 : Lost * 100.0 / Sent; } }

        public string Quality
        {
            get
            {
                if (Intercepted) return "Não medido";
                if (Avg == null) return "Sem resposta";
                if (LossPct >= 10) return "Instável";
                // Checks run in order, so a 10% or higher loss gives Instável even with a low
                // average. A missing jitter counts as 0. For example, Avg 50, Jitter 10 and 1%
                // loss fails the first tier because 50 > 35, and passes the second, giving Bom.
                if (Avg <= 35 && (Jitter ?? 0) <= 8 && LossPct < 2) return "Ótimo";
                if (Avg <= 70 && (Jitter ?? 0) <= 15 && LossPct < 5) return "Bom";
                // Beyond this point jitter and loss no longer matter, and only the average decides
                // between Regular and Ruim.
                if (Avg <= 120) return "Regular";
                return "Ruim";
            }
        }
    }
}
