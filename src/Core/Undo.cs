using System;
using System.Linq;

namespace Cylelix.Core
{
    /// <summary>
    /// "Desfazer tudo": devolve cada original guardado no backup (registro, serviços, plano de
    /// energia, hibernação, DNS), do mais novo para o mais antigo.
    /// </summary>
    public static class Undo
    {
        /// <summary>
        /// Serves the Tools page, the uninstaller and the web look's "undoAll". A group that fails
        /// is logged and the rest still run; only restored groups are counted.
        /// </summary>
        public static int All(Action<string> log)
        {
            int count = 0;
            // Groups are restored in reverse of the order Groups() lists them. When
            // two groups saved the same setting, the group listed first is applied
            // last and its value remains.
            foreach (var g in Backup.Groups().Reverse())
            {
                string what = g.StartsWith("reg:") ? g.Substring(4) : g == "dns4:" ? "DNS original" : "plano de energia";
                try
                {
                    Backup.Restore(g);
                    count++;
                    log?.Invoke("Restaurado: " + what);
                }
                catch (Exception e)
                {
                    Log.Error("Desfazer " + g, e);
                    log?.Invoke("Falhou: " + what + " — " + e.Message);
                }
            }
            // The reset runs only after every group has been restored.
            WindowsOptimizer.Reset();
            Log.Info("Desfazer tudo: " + count + " itens restaurados");
            return count;
        }
    }

    /// <summary>O que sobra depois de restaurar todos os originais: nenhum perfil fica ativo e as janelas relêem as configurações.</summary>
    public static class WindowsOptimizer
    {
        public static void Reset()
        {
            Profiles.ActiveId = null;
            // Reg.Restore writes quietly; one broadcast at the end lets Explorer pick up the restored values.
            try { Native.BroadcastSettingChange(); } catch { }
        }
    }
}
