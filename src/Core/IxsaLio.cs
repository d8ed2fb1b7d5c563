/*
 * Gathers Windows support helpers: creating a System Restore point before changes, DPAPI-protected
 * secret files and a clock-rollback check, CPU and GPU temperature readings, a key=value settings
 * file, and running console programs or PowerShell scripts. Shell is the shared runner:
 * restore-point creation falls back to a PowerShell script through it when WMI fails. Security
 * reads and writes its timestamp through its own secret-file helpers and keeps it in the data
 * folder, as Settings keeps its file there. Sensors holds native handles that Dispose releases,
 * while RestorePoint and Settings keep process-wide static state guarded by a semaphore and a
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Cylelix.Core
{
    /// <summary>Ponto de restauração do Windows.</summary>
    public static class RestorePoint
    {
        /// <summary>
        /// Registry key whose SystemRestorePointCreationFrequency value Create lowers to 0 for the
        /// duration of one attempt and then puts back.
        /// </summary>
        const string SrKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";
        /// <summary>
        /// Set only by EnsureAsync from Create's result, so a failed attempt leaves it false and a
        /// later call tries again.
        /// </summary>
        static bool _createdThisSession;
        public static bool CreatedThisSession { get { return _createdThisSession; } }

        /// <summary>
        /// Single-slot gate so concurrent EnsureAsync calls create at most one restore point per
        /// session.
        /// </summary>
        static readonly System.Threading.SemaphoreSlim Gate = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// Double-checked: the flag is read before and after taking the gate, so callers arriving
        /// after a success return at once and callers that waited behind the creating call see its
        /// result instead of creating a second point.
        /// </summary>
        public static async Task<bool> EnsureAsync(Action<string> status)
        {
            if (_createdThisSession) return true;
            await Gate.WaitAsync();
            try
            {
                if (_createdThisSession) return true;
                if (status != null) status("Criando ponto de restauração do Windows (pode levar até 1 minuto)...");
                // Create blocks on WMI or a PowerShell process for up to minutes, so it runs on
                // the thread pool; its error text is discarded here because Create already logs
                // it.
                return _createdThisSession = await Task.Run(delegate { string err; return Create("IxsaLio - antes das otimizações", out err); });
            }
            finally { Gate.Release(); }
        }

        /// <summary>
        /// Tries WMI first and PowerShell second; returns true on the first success and otherwise
        /// false with the collected error text, never throwing.
        /// </summary>
        public static bool Create(string description, out string error)
        {
            error = null;
            // Read before the change so the finally block can restore it; null means the value did
            // not exist and is deleted again afterwards.
            object original = Reg.Get(Hive.HKLM, SrKey, "SystemRestorePointCreationFrequency");
            try
            {
                // Setting the frequency to 0 lifts the minimum interval Windows enforces between
                // restore points, so a recent point does not silently block this one.
                Reg.Set(Hive.HKLM, SrKey, "SystemRestorePointCreationFrequency", 0, RegistryValueKind.DWord);

                if (CreateViaWmi(description, out error)) return true;

                // The script counts restore points before and after Checkpoint-Computer, so a call
                // that returns without creating anything prints NAO_CRIADO instead of looking like
                // success; single quotes in the description are doubled to stay inside the quoted
                // PowerShell string.
                ShellResult r = Shell.PowerShell(
                    "Enable-ComputerRestore -Drive \"$env:SystemDrive\\\" -ErrorAction SilentlyContinue; " +
                    "$before = @(Get-ComputerRestorePoint -ErrorAction SilentlyContinue).Count; " +
                    "Checkpoint-Computer -Description '" + description.Replace("'", "''") + "' -RestorePointType MODIFY_SETTINGS -ErrorAction Stop; " +
                    "$after = @(Get-ComputerRestorePoint -ErrorAction SilentlyContinue).Count; " +
                    "if ($after -gt $before) { 'CRIADO' } else { 'NAO_CRIADO' }",
                    null, 180000);
                // NAO_CRIADO contains CRIADO as a substring, so both checks are needed: output
                // NAO_CRIADO passes the first test and fails the second.
                if (r.Output.Contains("CRIADO") && !r.Output.Contains("NAO_CRIADO")) { Log.Info("Ponto de restauração criado (PowerShell): " + description); return true; }
                // Appends the script output to the WMI error; if WMI left error null the result
                // starts with a space.
                error = error + " " + r.Output.Trim();
                Log.Warn("Não foi possível criar ponto de restauração: " + error);
                return false;
            }
            catch (Exception ex) { error = ex.Message; Log.Warn("Não foi possível criar ponto de restauração: " + error); return false; }
            finally
            {
                try
                {
                    if (original == null) Reg.Delete(Hive.HKLM, SrKey, "SystemRestorePointCreationFrequency");
                    else Reg.Set(Hive.HKLM, SrKey, "SystemRestorePointCreationFrequency", original, RegistryValueKind.DWord);
                }
                catch { }
            }
        }

        /// <summary>
        /// Calls the SystemRestore WMI class in root\default on the local machine, turning
        /// exceptions into false with the message in error.
        /// </summary>
        static bool CreateViaWmi(string description, out string error)
        {
            error = null;
            try
            {
                // Root of the Windows folder, for example C:\ when Windows lives in C:\Windows.
                string drive = System.IO.Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                var scope = new ManagementScope(@"\\.\root\default");
                using (var cls = new ManagementClass(scope, new ManagementPath("SystemRestore"), null))
                {
                    // Enabling protection is best effort: a failure is only logged and the restore
                    // point is still attempted.
                    try
                    {
                        ManagementBaseObject ep = cls.GetMethodParameters("Enable");
                        ep["Drive"] = drive;
                        cls.InvokeMethod("Enable", ep, null);
                    }
                    catch (Exception ex) { Log.Warn("Ativar Proteção do Sistema: " + ex.Message); }

                    ManagementBaseObject p = cls.GetMethodParameters("CreateRestorePoint");
                    p["Description"] = description;
                    p["RestorePointType"] = 12;
                    p["EventType"] = 100;
                    // A ReturnValue of 0 counts as success; any other code is reported back in the
                    // error text.
                    uint rv = Convert.ToUInt32(cls.InvokeMethod("CreateRestorePoint", p, null)["ReturnValue"]);
                    if (rv == 0) { Log.Info("Ponto de restauração criado: " + description); return true; }
                    error = "O Windows retornou o código " + rv + ". Verifique se a Proteção do Sistema está ativada no disco C:.";
                    return false;
                }
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        public static void OpenSystemRestore()
        {
            // Starts rstrui.exe from System32; failures are logged, not thrown.
            try { Process.Start(Shell.Exe("rstrui.exe")); }
            catch (Exception ex) { Log.Error("Abrir Restauração do Sistema", ex); }
        }
    }
    /// <summary>Proteção mínima: pasta do app com ACL restrito, segredos protegidos pelo Windows e verificação de relógio.</summary>
    public static class Security
    {
        /// <summary>
        /// Marker that tells Unprotect a stored string is encrypted; it is followed by one scope
        /// letter and the Base64 ciphertext.
        /// </summary>
        const string Prefix = "NVXDP1:";
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; changing it makes every stored
        /// secret unreadable.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Cylelix Studio · IxsaLio · dados locais");

        /// <summary>Restringe a pasta de dados: SYSTEM/Administradores total, usuários só leitura.</summary>
        public static void HardenDataDir()
        {
            // Replaces the folder's ACL with exactly three allow rules; any failure, such as
            // lacking rights, is logged and the folder keeps its old ACL.
            try
            {
                var di = new DirectoryInfo(Brand.DataDir);
                var ds = new System.Security.AccessControl.DirectorySecurity();
                // The false argument also drops the inherited entries instead of copying them as
                // explicit ones.
                ds.SetAccessRuleProtection(true, false);       // sem herdar o ACL frouxo do AppData\Roaming
                // Rules flow to every subfolder and file created under the data folder.
                const System.Security.AccessControl.InheritanceFlags inh =
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit;
                ds.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
                    System.Security.AccessControl.FileSystemRights.FullControl, inh, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                ds.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                    System.Security.AccessControl.FileSystemRights.FullControl, inh, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                ds.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
                    System.Security.AccessControl.FileSystemRights.ReadAndExecute, inh, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                di.SetAccessControl(ds);
            }
            catch (Exception ex) { Log.Warn("Proteger pasta de dados: " + ex.Message); }
        }

        /// <summary>
        /// Output is Prefix, then M for machine scope or U for user scope, then Base64 ciphertext;
        /// null, empty or a failed encryption returns the input unchanged, so callers may get plain
        /// text back.
        /// </summary>
        public static string Protect(string plain, bool machine)
        {
            if (string.IsNullOrEmpty(plain)) return plain;
            try
            {
                // LocalMachine scope can be decrypted by any account on this PC, CurrentUser only
                // by the same Windows user.
                byte[] enc = System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy,
                    machine ? System.Security.Cryptography.DataProtectionScope.LocalMachine : System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Prefix + (machine ? "M" : "U") + Convert.ToBase64String(enc);
            }
            catch { return plain; }
        }

        /// <summary>
        /// Text without the prefix is returned as is so older plain files still read; a prefixed
        /// value that fails to decode or decrypt gives null, not the raw text.
        /// </summary>
        public static string Unprotect(string stored)
        {
            if (string.IsNullOrEmpty(stored) || !stored.StartsWith(Prefix)) return stored;   // compatível com o legado
            try
            {
                // The scope letter sits right after the prefix; anything other than M is treated
                // as user scope.
                bool machine = stored[Prefix.Length] == 'M';
                byte[] enc = Convert.FromBase64String(stored.Substring(Prefix.Length + 1));
                return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(enc, Entropy,
                    machine ? System.Security.Cryptography.DataProtectionScope.LocalMachine : System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            catch { return null; }
        }

        public static string ReadSecret(string path)
        {
            // Missing file, empty result or any read or decrypt failure all give null, and the
            // result is trimmed.
            try { if (!File.Exists(path)) return null; string v = Unprotect(File.ReadAllText(path).Trim()); return string.IsNullOrEmpty(v) ? null : v.Trim(); }
            catch { return null; }
        }

        public static void WriteSecret(string path, string value, bool machine)
        {
            // Null means delete the file; write errors are not caught and reach the caller.
            if (value == null) { try { File.Delete(path); } catch { } return; }
            File.WriteAllText(path, Protect(value.Trim(), machine));
        }

        /// <summary>
        /// One-way upgrade of a plain-text secret file to the protected format; already prefixed or
        /// empty files are left alone, and errors are swallowed.
        /// </summary>
        public static void MigrateSecret(string path, bool machine)
        {
            try
            {
                if (!File.Exists(path)) return;
                string raw = File.ReadAllText(path).Trim();
                if (raw.Length == 0 || raw.StartsWith(Prefix)) return;
                File.WriteAllText(path, Protect(raw, machine));
            }
            catch { }
        }

        /// <summary>Marca de tempo do último uso (guardada no LocalMachine): se o relógio voltar muito no tempo, a licença vira inválida.</summary>
        static string ClockPath { get { return System.IO.Path.Combine(Brand.DataDir, "relogio.dat"); } }

        /// <summary>
        /// Compares now with the latest timestamp stored in a machine-scope secret; true when the
        /// clock sits more than two days before it, and any error gives false.
        /// </summary>
        public static bool ClockRolledBack()
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                long lastTicks = 0;
                string raw = ReadSecret(ClockPath);
                // An unreadable or unparsable value leaves lastTicks at 0, which skips the check
                // and stores the current time.
                if (raw != null) long.TryParse(raw, out lastTicks);
                // With stored time T, a clock at T minus 3 days returns true; at T minus 1 day it
                // passes as a small adjustment.
                if (lastTicks > 0 && now.Ticks < lastTicks - TimeSpan.FromDays(2).Ticks) return true;
                // Only moves the stamp forward, so after a rollback within the two-day margin the
                // stored T stays and later checks still measure from it.
                if (now.Ticks > lastTicks) WriteSecret(ClockPath, now.Ticks.ToString(), true);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Mutates and returns the same object; ClockRolledBack only runs, and so only updates the
        /// timestamp, for a valid license that has an expiry date.
        /// </summary>
        public static LicenseInfo CheckClock(LicenseInfo lic)
        {
            if (lic != null && lic.Valid && lic.Expires.HasValue && ClockRolledBack())
            {
                lic.Valid = false;
                lic.Error = "A data do seu PC parece estar atrasada. Acerte a data e a hora do Windows (automático) e abra o app de novo.";
                Log.Warn("Relógio voltou no tempo: licença com validade bloqueada até corrigir.");
            }
            return lic;
        }

        public static void RequireHttps(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) throw new InvalidOperationException("Endereço inválido: " + url);
            if (u.Scheme == Uri.UriSchemeHttps) return;
            if (u.IsLoopback) return;                 // desenvolvimento local
            throw new InvalidOperationException("Por segurança, o Cylelix só se conecta por HTTPS.");
        }
    }

    /// <summary>Temperaturas em tempo real: CPU e GPU (Windows nativo, D3DKMT/PDH).</summary>
    public sealed class Sensors : IDisposable
    {
        // D3DKMT (gdi32) — temperatura da GPU
        [StructLayout(LayoutKind.Sequential)] struct LUID { public uint Low; public int High; }
        /// <summary>
        /// Filled twice by D3DKMTEnumAdapters2: with a null pAdapters only NumAdapters comes back,
        /// then with a buffer the adapter entries are written.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct D3DKMT_ENUMADAPTERS2 { public uint NumAdapters; public IntPtr pAdapters; }
        [StructLayout(LayoutKind.Sequential)] struct D3DKMT_ADAPTERINFO { public uint hAdapter; public LUID AdapterLuid; public uint NumOfSources; public int bPrecisePresentRegionsPreferred; }
        [StructLayout(LayoutKind.Sequential)] struct D3DKMT_QUERYADAPTERINFO { public uint hAdapter; public int Type; public IntPtr pPrivateDriverData; public uint PrivateDriverDataSize; }
        /// <summary>
        /// Buffer for KMTQAITYPE_ADAPTERPERFDATA; only Temperature is read, and the field layout
        /// must match what the driver writes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct D3DKMT_ADAPTER_PERFDATA
        {
            public uint PhysicalAdapterIndex; public ulong MemoryFrequency; public ulong MaxMemoryFrequency;
            public ulong MaxMemoryFrequencyOC; public ulong MemoryBandwidth; public ulong PCIEBandwidth;
            public uint FanRPM; public uint Power; public uint Temperature; public byte PowerStateOverride;
        }
        [StructLayout(LayoutKind.Sequential)] struct D3DKMT_CLOSEADAPTER { public uint hAdapter; }
        const int KMTQAITYPE_ADAPTERPERFDATA = 62;   // retorna a temperatura em décimos de °C

        // PDH — sensores térmicos internos
        [StructLayout(LayoutKind.Explicit)] struct PDH_FMT_COUNTERVALUE
        {
            /// <summary>
            /// Explicit offsets put the double at byte 8, matching the native union's alignment
            /// after the 4-byte status.
            /// </summary>
            [FieldOffset(0)] public uint CStatus;
            [FieldOffset(8)] public double doubleValue;
        }
        [StructLayout(LayoutKind.Sequential)] struct PDH_FMT_COUNTERVALUE_ITEM { public IntPtr szName; public PDH_FMT_COUNTERVALUE FmtValue; }
        /// <summary>
        /// PDH_MORE_DATA is the status of the sizing call that asks for the needed buffer length.
        /// </summary>
        const uint PDH_FMT_DOUBLE = 0x00000200, PDH_MORE_DATA = 0x800007D2;

        [DllImport("gdi32.dll")] static extern int D3DKMTEnumAdapters2(ref D3DKMT_ENUMADAPTERS2 p);
        [DllImport("gdi32.dll")] static extern int D3DKMTQueryAdapterInfo(ref D3DKMT_QUERYADAPTERINFO p);
        [DllImport("gdi32.dll")] static extern int D3DKMTCloseAdapter(ref D3DKMT_CLOSEADAPTER p);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] static extern uint PdhOpenQuery(string src, IntPtr user, out IntPtr query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] static extern uint PdhAddEnglishCounter(IntPtr query, string path, IntPtr user, out IntPtr counter);
        [DllImport("pdh.dll")] static extern uint PdhCollectQueryData(IntPtr query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] static extern uint PdhGetFormattedCounterArray(IntPtr counter, uint fmt, ref uint size, out uint count, IntPtr buffer);
        [DllImport("pdh.dll")] static extern uint PdhCloseQuery(IntPtr query);

        /// <summary>
        /// Kernel adapter handles opened lazily by OpenAdapters and closed in Dispose; an empty
        /// array means enumeration failed and is not retried.
        /// </summary>
        uint[] _adapters;
        /// <summary>
        /// Sticky per instance: once set, the related reading stops trying native calls.
        /// </summary>
        bool _gpuBroken, _cpuBroken;
        /// <summary>
        /// PDH query and thermal-zone counter, created on the first native CPU reading and reused
        /// afterwards.
        /// </summary>
        IntPtr _query, _zone;

        /// <summary>
        /// Two-call enumeration: the first call sizes the array, the second fills an unmanaged
        /// buffer from which each hAdapter is copied before the buffer is freed.
        /// </summary>
        void OpenAdapters()
        {
            var e = new D3DKMT_ENUMADAPTERS2();
            if (D3DKMTEnumAdapters2(ref e) != 0 || e.NumAdapters == 0) { _adapters = new uint[0]; return; }
            int sz = Marshal.SizeOf(typeof(D3DKMT_ADAPTERINFO));
            IntPtr buf = Marshal.AllocHGlobal(sz * (int)e.NumAdapters);
            try
            {
                e.pAdapters = buf;
                if (D3DKMTEnumAdapters2(ref e) != 0) { _adapters = new uint[0]; return; }
                var list = new List<uint>();
                for (int i = 0; i < e.NumAdapters; i++)
                {
                    var ai = (D3DKMT_ADAPTERINFO)Marshal.PtrToStructure(buf + i * sz, typeof(D3DKMT_ADAPTERINFO));
                    list.Add(ai.hAdapter);
                }
                _adapters = list.ToArray();
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        /// <summary>
        /// Queries each adapter's performance data and returns the highest plausible temperature,
        /// or null; an exception disables GPU readings for this instance.
        /// </summary>
        public double? GpuTemp()
        {
            if (_gpuBroken) return null;
            try
            {
                if (_adapters == null) OpenAdapters();
                double best = 0;
                int size = Marshal.SizeOf(typeof(D3DKMT_ADAPTER_PERFDATA));
                IntPtr mem = Marshal.AllocHGlobal(size);
                try
                {
                    foreach (uint ad in _adapters)
                    {
                        // Clears the buffer before each adapter so a failed or partial query
                        // cannot leave the previous adapter's values behind.
                        for (int i = 0; i < size; i++) Marshal.WriteByte(mem, i, 0);
                        var q = new D3DKMT_QUERYADAPTERINFO { hAdapter = ad, Type = KMTQAITYPE_ADAPTERPERFDATA, pPrivateDriverData = mem, PrivateDriverDataSize = (uint)size };
                        if (D3DKMTQueryAdapterInfo(ref q) != 0) continue;
                        var pd = (D3DKMT_ADAPTER_PERFDATA)Marshal.PtrToStructure(mem, typeof(D3DKMT_ADAPTER_PERFDATA));
                        // A raw value of 655 becomes 65.5 °C; values outside 5 to 130 °C are
                        // ignored as bogus, and adapters whose query fails are skipped.
                        double c = pd.Temperature / 10.0;
                        if (c > 5 && c < 130 && c > best) best = c;
                    }
                }
                finally { Marshal.FreeHGlobal(mem); }
                return best > 0 ? best : (double?)null;
            }
            catch (Exception ex) { _gpuBroken = true; Log.Warn("Temperatura da placa de vídeo indisponível: " + ex.Message); return null; }
        }

        /// <summary>True quando a leitura da CPU é nativa; false quando a leitura nativa falhou e vem do sensor externo; null no início.</summary>
        public static bool? CpuNative { get; private set; }

        /// <summary>Temperatura da CPU: PDH nativa; se indisponível, usa o sensor externo.</summary>
        public double? CpuTemp()
        {
            double? native = NativeCpuTemp();
            if (native.HasValue) { CpuNative = true; return native; }
            if (_cpuBroken) CpuNative = false;
            if (!_cpuBroken) return null;
            return ExternalSensors.CpuTemp();
        }

        /// <summary>Temperatura da CPU (PDH nativa); null se indisponível.</summary>
        double? NativeCpuTemp()
        {
            // Builds the PDH query on first use and then collects once per call, returning the
            // hottest thermal zone in °C within 5 to 125, or null.
            if (_cpuBroken) return null;
            try
            {
                if (_query == IntPtr.Zero)
                {
                    if (PdhOpenQuery(null, IntPtr.Zero, out _query) != 0) { _cpuBroken = true; return null; }
                    // contador de alta precisão e, se indisponível, o comum
                    if (PdhAddEnglishCounter(_query, @"\Thermal Zone Information(*)\High Precision Temperature", IntPtr.Zero, out _zone) != 0 &&
                        PdhAddEnglishCounter(_query, @"\Thermal Zone Information(*)\Temperature", IntPtr.Zero, out _zone) != 0)
                    { _cpuBroken = true; Log.Info("Este PC não informa a temperatura do processador ao Windows."); return null; }
                    // Primes the new query right after the counter is added, so the collection
                    // below already has a sample on the very first call.
                    PdhCollectQueryData(_query);
                }
                if (PdhCollectQueryData(_query) != 0) return null;
                uint bufSize = 0; uint count;
                // Sizing call with no buffer; anything other than PDH_MORE_DATA with a length
                // means there are no readings this time.
                uint rc = PdhGetFormattedCounterArray(_zone, PDH_FMT_DOUBLE, ref bufSize, out count, IntPtr.Zero);
                if (rc != PDH_MORE_DATA || bufSize == 0) return null;
                IntPtr buf = Marshal.AllocHGlobal((int)bufSize);
                double best = 0;
                try
                {
                    if (PdhGetFormattedCounterArray(_zone, PDH_FMT_DOUBLE, ref bufSize, out count, buf) != 0) return null;
                    int isz = Marshal.SizeOf(typeof(PDH_FMT_COUNTERVALUE_ITEM));
                    for (int i = 0; i < (int)count; i++)
                    {
                        var item = (PDH_FMT_COUNTERVALUE_ITEM)Marshal.PtrToStructure(buf + i * isz, typeof(PDH_FMT_COUNTERVALUE_ITEM));
                        double k = item.FmtValue.doubleValue;
                        // Example: a high-precision reading of 3182 becomes 318.2 K, then 45.05
                        // °C; a plain reading such as 318 K skips the division.
                        if (k > 1000) k /= 10.0;        // décimo de kelvin → kelvin
                        double c = k - 273.15;          // o contador do Windows informa em kelvin
                        if (c > 5 && c < 125 && c > best) best = c;
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
                if (best <= 0) return null;
                // algumas placas informam uma zona térmica FIXA, sem refletir a carga;
                // zona travada por muito tempo: desiste dela e cai no sensor externo
                if (Math.Abs(best - _lastCpu) < 0.05) _sameCount++; else _sameCount = 0;
                _lastCpu = best;
                // More than 120 consecutive readings within 0.05 °C of the previous one disables
                // native reading for good in this instance, switching CpuTemp to the external
                // sensor.
                if (_sameCount > 120) { _cpuBroken = true; Log.Info("Zona térmica fixa: temperatura do processador oculta."); return null; }
                return best;
            }
            catch (Exception ex) { _cpuBroken = true; Log.Warn("Temperatura do processador indisponível: " + ex.Message); return null; }
        }

        double _lastCpu = double.NaN;
        int _sameCount;

        /// <summary>
        /// Closes the PDH query and every adapter handle, ignoring errors, and clears both so
        /// nothing is closed twice.
        /// </summary>
        public void Dispose()
        {
            try { if (_query != IntPtr.Zero) PdhCloseQuery(_query); } catch { }
            _query = IntPtr.Zero;
            try { if (_adapters != null) foreach (uint a in _adapters) { var c = new D3DKMT_CLOSEADAPTER { hAdapter = a }; D3DKMTCloseAdapter(ref c); } } catch { }
            _adapters = null;
        }
    }

    /// <summary>Preferências do app em config.ini, na pasta de dados.</summary>
    public static class Settings
    {
        /// <summary>
        /// Guards every access to _data, including the lazy load inside Data.
        /// </summary>
        static readonly object Lock = new object();
        static Dictionary<string, string> _data;

        /// <summary>
        /// Rebuilt on every use from Brand.DataDir.
        /// </summary>
        static string FilePath { get { return System.IO.Path.Combine(Brand.DataDir, "config.ini"); } }

        static Dictionary<string, string> Data
        {
            get
            {
                // Loaded once and cached; a missing file gives an empty set. An unreadable one gives
                // what was read before the failure, uncached, so the next call reads it again.
                // Callers go through Lock.
                if (_data != null) return _data;
                var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    if (System.IO.File.Exists(FilePath))
                        foreach (string line in System.IO.File.ReadAllLines(FilePath, Encoding.UTF8))
                        {
                            // Splits at the first '=', so "theme = dark=x" gives key theme and
                            // value dark=x; lines without '=' or starting with it are skipped, and
                            // a repeated key keeps its last value.
                            int eq = line.IndexOf('=');
                            if (eq > 0) data[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                        }
                    _data = data;
                }
                catch { }
                return data;
            }
        }

        /// <summary>Cópia dos pares chave=valor atuais.</summary>
        public static List<KeyValuePair<string, string>> All()
        {
            // Snapshot taken under the lock, so later Set calls do not change the returned list.
            lock (Lock) return new List<KeyValuePair<string, string>>(Data);
        }

        public static string Get(string key, string fallback = null)
        {
            // Keys match case-insensitively, as the dictionary uses OrdinalIgnoreCase.
            lock (Lock) { string v; return Data.TryGetValue(key, out v) ? v : fallback; }
        }

        public static void Set(string key, string value)
        {
            lock (Lock)
            {
                // Null is stored as an empty string, and the whole file is rewritten on every
                // call, but never from a file that could not be read.
                Data[key] = value ?? "";
                // The file is written back from the dictionary alone, so skipped lines such as
                // comments or blanks do not survive a Set.
                if (_data == null) return;
                try
                { System.IO.File.WriteAllLines(FilePath, Data.Select(kv => kv.Key + "=" + kv.Value), Encoding.UTF8); }
                catch (Exception ex) { Log.Error("Salvar configurações", ex); }
            }
        }
    }

    /// <summary>
    /// ExitCode -1 marks a timeout and -2 a failure to launch, both set by Shell.Run; Ok is true
    /// only for exit code 0.
    /// </summary>
    public sealed class ShellResult { public int ExitCode; public string Output = ""; public bool Ok { get { return ExitCode == 0; } } }

    public static class Shell
    {
        public static string Sys32 { get { return Environment.GetFolderPath(Environment.SpecialFolder.System); } }

        public static string Exe(string name) { return Path.Combine(Sys32, name); }

        /// <summary>
        /// Runs a program hidden in System32 with stdout and stderr captured into one Output
        /// string; it never throws, returning -1 on timeout and -2 on a launch error.
        /// </summary>
        public static ShellResult Run(string exe, string args, Action<string> onLine = null, int timeoutMs = 120000, Encoding encoding = null)
        {
            var res = new ShellResult();
            var sb = new StringBuilder();
            Encoding enc = encoding;
            // Without an explicit encoding, output is decoded with the culture's OEM code page,
            // the one console tools usually write in.
            if (enc == null) { try { enc = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage); } catch { enc = Encoding.Default; } }

            var psi = new ProcessStartInfo
            {
                FileName = exe, Arguments = args,
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = enc, StandardErrorEncoding = enc, WorkingDirectory = Sys32
            };

            try
            {
                using (var p = new Process { StartInfo = psi })
                {
                    // One handler serves both streams, so Output interleaves them in arrival
                    // order; events come from different threads, hence the lock on the builder.
                    DataReceivedEventHandler h = (s, e) =>
                    {
                        if (e.Data == null) return;
                        string line = e.Data.Replace("\0", "").TrimEnd();
                        lock (sb) { sb.AppendLine(line); }
                        // Blank lines are kept in Output but not passed to the callback.
                        if (line.Length > 0) { Action<string> cb = onLine; if (cb != null) cb(line); }
                    };
                    p.OutputDataReceived += h;
                    p.ErrorDataReceived += h;
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // On timeout the process is killed and its exit code is not read; the output
                    // gathered so far is still returned.
                    if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } res.ExitCode = -1; Log.Warn("Tempo esgotado: " + Path.GetFileName(exe) + " " + args); }
                    else { p.WaitForExit(); res.ExitCode = p.ExitCode; }
                }
            }
            catch (Exception ex)
            {
                res.ExitCode = -2; sb.AppendLine(ex.Message);
                Log.Error("Falha ao executar " + Path.GetFileName(exe), ex);
            }
            lock (sb) { res.Output = sb.ToString(); }
            return res;
        }

        /// <summary>Executa um script PowerShell gravado em arquivo temporário (evita problemas de aspas/codificação na linha de comando).</summary>
        public static ShellResult PowerShell(string script, Action<string> onLine = null, int timeoutMs = 300000)
        {
            // Windows PowerShell under System32, started with a script file instead of an inline
            // command.
            string ps = Path.Combine(Sys32, @"WindowsPowerShell\v1.0\powershell.exe");
            // The prefix makes PowerShell write UTF-8, matching the UTF-8 decoding passed to Run,
            // and suppresses progress output.
            string full = "[Console]::OutputEncoding=[Text.Encoding]::UTF8; $ProgressPreference='SilentlyContinue';\r\n" + script;
            string tmp = Path.Combine(Path.GetTempPath(), "cylelix-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".ps1");
            try
            {
                // Written with a byte-order mark so Windows PowerShell reads the file as UTF-8
                // instead of the ANSI code page.
                File.WriteAllText(tmp, full, new UTF8Encoding(true));
                // Bypass lets the temporary script run under any local execution policy; the file
                // is deleted in finally whether Run succeeds or not.
                return Run(ps, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + tmp + "\"", onLine, timeoutMs, Encoding.UTF8);
            }
            finally { try { File.Delete(tmp); } catch { } }
        }
    }
}
