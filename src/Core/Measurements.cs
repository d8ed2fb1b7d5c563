/*
 * Takes snapshots of system measurements (boot time, RAM in use, process and running-service
 * counts, enabled startup apps and free disk space) and appends each as one serialized line to a
 * data file, so that states before and after optimizing can be compared. It also defines
 * reversible tweaks. Tweak.Apply and Revert wrap each subclass's DoApply and DoRevert with logging
 * and, when Id is set, a History entry. RegTweak applies registry operations through Reg, and
 * ServiceTweak rewrites service Start values. ClassicMenuTweak writes a per-user CLSID key and
 * restarts Explorer, CompositeTweak fans out to child tweaks, and ActionTweak runs supplied
 * delegates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace Cylelix.Core
{
    /// <summary>Medições e histórico para comprovar a otimização antes/depois.</summary>
    public static class Measurements
    {
        /// <summary>
        /// Recomputed on every access from Brand.DataDir, so Load, Save and Reset always agree on
        /// the same file.
        /// </summary>
        static string FilePath => Path.Combine(Brand.DataDir, "medicoes.dat");

        /// <summary>
        /// A null boot time is stored as 0. Free space is truncated to whole MB by integer division
        /// by 1048576: for example, 5,369,000,000 bytes gives 5120.
        /// </summary>
        public static Snapshot Take()
        {
            return new Snapshot
            {
                Date = DateTime.Now,
                BootMs = SysInfo.LastBootMs() ?? 0,
                RamUsedMb = (long)SysInfo.Memory().UsedMb,
                Processes = SysInfo.ProcessCount(),
                Services = SysInfo.RunningServices(),
                StartupApps = StartupManager.List().Count(i => i.Enabled),
                FreeDiskMb = SysInfo.SystemDrive.AvailableFreeSpace / 1048576L
            };
        }

        /// <summary>
        /// A missing file or any read error yields an empty list. A single line that fails to parse
        /// is dropped on its own, so one bad record does not lose the rest.
        /// </summary>
        public static List<Snapshot> Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new List<Snapshot>();
                return File.ReadAllLines(FilePath).Select(l =>
                {
                    try { return Snapshot.Parse(l); } catch { return null; }
                }).Where(s => s != null).ToList();
            }
            catch { return new List<Snapshot>(); }
        }

        /// <summary>
        /// Appends one line per snapshot, so the file keeps the full history in save order. Unlike
        /// Load, errors here propagate to the caller.
        /// </summary>
        public static void Save(Snapshot s)
        {
            File.AppendAllText(FilePath, s.Serialize() + Environment.NewLine);
        }

        /// <summary>
        /// Delete errors are ignored; after a successful reset, Load returns an empty list.
        /// </summary>
        public static void Reset()
        {
            try { File.Delete(FilePath); } catch { }
        }
    }

    /// <summary>Classe base de uma otimização reversível e monitorada.</summary>
    public abstract class Tweak
    {
        /// <summary>
        /// When Id is null or empty, Apply and Revert still run but write no History entry.
        /// </summary>
        public string Id;
        public string Category;
        public string Title;
        public string Description;
        public Risk Risk;
        public bool Recommended;
        public bool NeedsRestart;

        /// <summary>
        /// May throw; callers that must not fail use SafeIsApplied, which turns any exception into
        /// false.
        /// </summary>
        public abstract bool IsApplied();
        protected abstract void DoApply();
        protected abstract void DoRevert();

        /// <summary>False quando a otimização não se aplica à máquina atual.</summary>
        public virtual bool IsAvailable() { return true; }

        /// <summary>
        /// History is written only after DoApply returns, so a throwing DoApply propagates without
        /// leaving a "tweak-on" record.
        /// </summary>
        public void Apply()
        {
            Log.Info("Aplicando: " + Title);
            DoApply();
            if (!string.IsNullOrEmpty(Id)) History.Add("tweak-on", Id, Title, null);
        }

        public void Revert()
        {
            Log.Info("Desfazendo: " + Title);
            DoRevert();
            if (!string.IsNullOrEmpty(Id)) History.Add("tweak-off", Id, Title, null);
        }

        public bool SafeIsApplied()
        {
            try { return IsApplied(); } catch { return false; }
        }
    }

    /// <summary>Tweak que é uma (ou algumas) operação de registro — com backup automático.</summary>
    public class RegTweak : Tweak
    {
        readonly Func<IEnumerable<RegOp>> _ops;
        public Action After;                      // ação extra após aplicar/reverter (ex.: reiniciar algo)

        /// <summary>
        /// The params array is captured once, so Ops returns the same operations every time. The
        /// other constructor re-runs its delegate on each Ops access, so IsApplied and DoApply may
        /// see different lists.
        /// </summary>
        public RegTweak(params RegOp[] ops) { _ops = () => ops; }
        public RegTweak(Func<IEnumerable<RegOp>> dynamicOps) { _ops = dynamicOps; }

        public IEnumerable<RegOp> Ops { get { return _ops(); } }

        public override bool IsApplied()
        {
            // An empty operation list counts as not applied, since All alone would return true for
            // it.
            var o = Ops.ToList();
            return o.Count > 0 && o.All(Reg.Matches);
        }

        protected override void DoApply()
        {
            foreach (var op in Ops) Reg.Apply(op);
            // After runs once all operations are done, before the setting-change broadcast.
            if (After != null) After();
            Native.BroadcastSettingChange();
        }

        protected override void DoRevert()
        {
            foreach (var op in Ops) Reg.Revert(op);
            if (After != null) After();
            Native.BroadcastSettingChange();
        }
    }

    /// <summary>
    /// Menu de contexto clássico do Windows 11: cria a subchave InprocServer32 (com valor padrão vazio)
    /// do CLSID {86ca1aa0-...} no usuário atual e reinicia o Explorer para aplicar a mudança.
    /// </summary>
    public class ClassicMenuTweak : Tweak
    {
        const string Key = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";

        public override bool IsApplied()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(Key + @"\InprocServer32"))
                return k != null;
        }

        protected override void DoApply()
        {
            // IsApplied checks only that this subkey exists; its default value is set to an empty
            // string.
            using (var k = Registry.CurrentUser.CreateSubKey(Key + @"\InprocServer32"))
                k.SetValue("", "");
            RestartExplorer();
        }

        protected override void DoRevert()
        {
            // Removes the whole CLSID key, not just InprocServer32. Passing false means a missing
            // key raises no error.
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            RestartExplorer();
        }

        static void RestartExplorer()
        {
            try
            {
                // Every running explorer process is killed; a failure to kill one is ignored so
                // the loop continues.
                foreach (var p in Process.GetProcessesByName("explorer"))
                {
                    using (p)
                    {
                        try { p.Kill(); } catch { }
                    }
                }
                // Waits 1.5 s and starts explorer.exe only if none is running, so that no second
                // instance is launched when one is already back.
                Thread.Sleep(1500);
                if (Process.GetProcessesByName("explorer").Length == 0)
                    Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"));
            }
            catch (Exception e) { Log.Warn("Reiniciar Explorer: " + e.Message); }
        }
    }

    /// <summary>Tweak que gerencia o tipo de início de um ou mais serviços.</summary>
    public class ServiceTweak : Tweak
    {
        /// <summary>
        /// Service Start values, where a higher number means less started; comparisons below rely
        /// on this order.
        /// </summary>
        public const int Automatic = 2;
        public const int Manual = 3;
        public const int Disabled = 4;

        readonly string[] _services;
        readonly int _start;

        public ServiceTweak(int startType, params string[] services) { _start = startType; _services = services; }

        static string KeyPath(string svc) { return @"SYSTEM\CurrentControlSet\Services\" + svc; }

        /// <summary>
        /// Re-queried on each enumeration: only services whose registry key has a Start value.
        /// </summary>
        IEnumerable<string> Existing { get { return _services.Where(s => Reg.Get(Hive.HKLM, KeyPath(s), "Start") != null); } }

        public override bool IsAvailable() { return Existing.Any(); }

        public override bool IsApplied()
        {
            var list = Existing.ToList();
            return list.Count > 0 && list.All(s =>
            {
                var v = Reg.Get(Hive.HKLM, KeyPath(s), "Start");
                // Uses >=, so a Manual (3) tweak also counts a service at Disabled (4) as applied.
                return Convert.ToInt32(v) >= _start;
            });
        }

        protected override void DoApply()
        {
            foreach (var svc in Existing.ToList())
            {
                try
                {
                    var cur = Convert.ToInt32(Reg.Get(Hive.HKLM, KeyPath(svc), "Start"));
                    // Never lowers a Start value: with a Manual target, a Disabled service is
                    // skipped.
                    if (cur >= _start) continue;
                    Reg.Apply(RegOp.Dword(Hive.HKLM, KeyPath(svc), "Start", _start, Automatic));
                    // The running service is stopped only when the target is Disabled.
                    if (_start == Disabled) StopService(svc);
                }
                catch (Exception e) { Log.Error("Serviço " + svc, e); }
            }
        }

        protected override void DoRevert()
        {
            // Iterates all configured services; ones with no entry under the op's BackupKey are
            // left untouched.
            foreach (var svc in _services)
            {
                try
                {
                    var op = RegOp.Dword(Hive.HKLM, KeyPath(svc), "Start", _start, null);
                    string dummy;
                    if (!Backup.TryGet(op.BackupKey, out dummy)) continue;
                    Reg.Revert(op);
                    var now = Convert.ToInt32(Reg.Get(Hive.HKLM, KeyPath(svc), "Start"));
                    // If the restored Start value is Automatic, the service is also started if it
                    // is stopped.
                    if (now == Automatic) StartService(svc);
                }
                catch (Exception e) { Log.Error("Serviço " + svc, e); }
            }
        }

        static void StopService(string name)
        {
            try
            {
                using (var sc = new System.ServiceProcess.ServiceController(name))
                {
                    if (sc.Status != System.ServiceProcess.ServiceControllerStatus.Stopped && sc.CanStop)
                    {
                        sc.Stop();
                        // Waits up to 10 s; a timeout or any other error is swallowed by the
                        // catch.
                        sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    }
                }
            }
            catch { }
        }

        static void StartService(string name)
        {
            try
            {
                using (var sc = new System.ServiceProcess.ServiceController(name))
                    if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped) sc.Start();
            }
            catch { }
        }
    }

    /// <summary>Tweak que agrupa várias operações — aplica/reverte todas, e conta como aplicado se todas estiverem.</summary>
    public class CompositeTweak : Tweak
    {
        readonly Tweak[] _parts;
        public CompositeTweak(params Tweak[] parts) { _parts = parts; }

        /// <summary>
        /// Availability is re-evaluated each time Parts is enumerated.
        /// </summary>
        IEnumerable<Tweak> Parts { get { return _parts.Where(p => p.IsAvailable()); } }

        public override bool IsAvailable() { return Parts.Any(); }
        /// <summary>
        /// With no available parts, All over the empty set returns true, while IsAvailable is
        /// false.
        /// </summary>
        public override bool IsApplied() { return Parts.All(p => p.SafeIsApplied()); }

        protected override void DoApply()
        {
            // Each part's failure is logged under the composite's Title, and the remaining parts
            // still run. Each part with an Id records its own History entry.
            foreach (var p in Parts) { try { p.Apply(); } catch (Exception e) { Log.Error(Title, e); } }
        }

        protected override void DoRevert()
        {
            // Unlike DoApply, reverts every part, including those now unavailable.
            foreach (var p in _parts) { try { p.Revert(); } catch (Exception e) { Log.Error(Title, e); } }
        }
    }

    /// <summary>
    /// Tweak custom — quando a mudança não cabe em um registro isolado.
    /// Tem operações custom em Aplicar/Reverter/IsApplied.
    /// </summary>
    public class ActionTweak : Tweak
    {
        public Func<bool> Check;
        public Action OnApply;
        public Action OnRevert;
        public Func<bool> Available;

        /// <summary>
        /// A null Available means the tweak is always offered.
        /// </summary>
        public override bool IsAvailable() { return Available == null || Available(); }
        /// <summary>
        /// Check, OnApply and OnRevert must be assigned before the matching method is called.
        /// </summary>
        public override bool IsApplied() { return Check(); }
        protected override void DoApply() { OnApply(); }
        protected override void DoRevert() { OnRevert(); }
    }
}
