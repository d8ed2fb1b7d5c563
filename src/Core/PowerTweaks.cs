using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Cylelix.Core
{
    /// <summary>Plano de energia "Desempenho Máximo" (oculto no Windows), criado e ativado pelo powercfg.</summary>
    public static class PowerPlan
    {
        const string Ultimate = "e9a42b02-d5df-448d-aa00-03f14749eb61";
        internal const string Balanced = "381b4222-f694-41f0-9685-ff5bb260df2e";
        /// <summary>Backup key holding the plan that was active before the tweak.</summary>
        public const string BackupKey = "power:plan";

        // One plan per line: "GUID do Esquema de Energia: <guid>  (<nome>)", the active one ending in "*".
        static readonly Regex Scheme = new Regex(@"([0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12})\s+\(([^)]*)\)");
        // A copy of the hidden plan gets a new GUID and keeps its name.
        static readonly string[] Names = { "Desempenho Máximo", "Ultimate Performance" };

        static bool IsUltimate(Match m)
        {
            return m.Success && (m.Groups[1].Value.Equals(Ultimate, StringComparison.OrdinalIgnoreCase) ||
                                 Names.Any(n => m.Groups[2].Value.Equals(n, StringComparison.OrdinalIgnoreCase)));
        }

        internal static ShellResult Powercfg(string args)
        {
            var r = Shell.Run(Shell.Exe("powercfg.exe"), args, null, 30000);
            if (!r.Ok) throw new InvalidOperationException("powercfg " + args + " falhou: " + r.Output.Trim());
            return r;
        }

        static Match Active() { return Scheme.Match(Powercfg("/getactivescheme").Output); }

        /// <summary>GUID of the active plan; throws when powercfg fails or can't be read.</summary>
        internal static string ActiveGuid()
        {
            var m = Active();
            if (!m.Success) throw new InvalidOperationException("Não foi possível ler o plano de energia atual.");
            return m.Groups[1].Value;
        }

        internal static void SetActive(string guid) { Powercfg("/setactive " + guid); }

        public static Tweak CreateTweak()
        {
            return new ActionTweak
            {
                Check = () => IsUltimate(Active()),
                OnApply = () =>
                {
                    Backup.StoreIfAbsent(BackupKey, ActiveGuid());
                    // An earlier copy is reused; only the first apply duplicates the hidden plan.
                    var plan = Scheme.Matches(Powercfg("/list").Output).Cast<Match>().FirstOrDefault(IsUltimate)
                               ?? Scheme.Match(Powercfg("/duplicatescheme " + Ultimate).Output);
                    if (!plan.Success) throw new InvalidOperationException("Este Windows não tem o plano Desempenho Máximo.");
                    SetActive(plan.Groups[1].Value);
                },
                OnRevert = () =>
                {
                    // Without a saved plan, Balanced (the Windows default) comes back.
                    string saved;
                    if (Backup.TryGet(BackupKey, out saved)) Backup.Restore(BackupKey);
                    else SetActive(Balanced);
                }
            };
        }
    }

    /// <summary>Hibernação desligada pelo powercfg: apaga o hiberfil.sys e tira a Inicialização Rápida.</summary>
    public static class Hibernation
    {
        // The value powercfg /hibernate keeps; 1 (on) is the Windows default.
        static readonly RegOp Op = RegOp.Dword(Hive.HKLM, @"SYSTEM\CurrentControlSet\Control\Power", "HibernateEnabled", 0, 1);

        public static Tweak CreateTweak()
        {
            return new ActionTweak
            {
                Check = () => Reg.Matches(Op),
                // Reg.Apply saves the original before powercfg changes it, so Undo.All can bring it back;
                // if powercfg refuses, the value goes back and nothing is left applied.
                OnApply = () =>
                {
                    Reg.Apply(Op);
                    try { PowerPlan.Powercfg("/hibernate off"); }
                    catch { Reg.Revert(Op); throw; }
                },
                OnRevert = () => { Reg.Revert(Op); if (!Reg.Matches(Op)) PowerPlan.Powercfg("/hibernate on"); }
            };
        }
    }

    /// <summary>Portas USB sem suspensão seletiva: o Windows não desliga mais mouse e teclado para economizar.</summary>
    public static class UsbSuspend
    {
        const string Key = @"SYSTEM\CurrentControlSet\Services\USB";
        static readonly RegOp Op = RegOp.Dword(Hive.HKLM, Key, "DisableSelectiveSuspend", 1);

        public static Tweak CreateTweak()
        {
            return new ActionTweak
            {
                Available = () => Reg.KeyExists(Hive.HKLM, Key),
                Check = () => Reg.Matches(Op),
                OnApply = () => Reg.Apply(Op),
                OnRevert = () => Reg.Revert(Op)
            };
        }
    }
}
