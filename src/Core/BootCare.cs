using System;
using System.Threading.Tasks;

namespace Cylelix.Core
{
    /// <summary>
    /// Otimiza ao ligar o PC: alguns minutos depois
    /// do login, limpa a sujeira de uso (temporários, Lixeira, libera a RAM) e mostra
    /// um balão dizendo o resultado. Roda uma vez só por inicialização.
    /// </summary>
    public static class BootCare
    {
        const string KeyOn = "boot.otimizar";
        const string KeyLast = "boot.ultimo";

        public static bool On
        {
            get { return Settings.Get(KeyOn, "0") == "1"; }
            set { Settings.Set(KeyOn, value ? "1" : "0"); }
        }

        public static string Last { get { return Settings.Get(KeyLast, null); } }

        /// <summary>Agenda a rodada (≈1 min e meio depois do login). `onDone(resumo)` pra avisar num balão.</summary>
        public static void Schedule(Action<string> onDone)
        {
            // The option is on only when the stored value is exactly "1".
            if (!On) return;
            // This is not awaited. The work runs after 90 s, possibly off the UI thread, so onDone
            // must move to the UI itself.
            System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(90)).ContinueWith(_ =>
            {
                try
                {
                    if (GameMode.Current != null) return; // Modo Jogo ativo: não mexe
                    long liberado = AutoClean.QuickClean();
                    long ramMb = 0;
                    // A failed RAM trim only logs a warning, and the summary then reports 0 MB.
                    try { ramMb = Cleaner.TrimMemory(-1); } catch (Exception e) { Log.Warn("Ao ligar, RAM: " + e.Message); }
                    string txt = Format.Bytes(liberado) + " limpos e " + ramMb + " MB de RAM liberados";
                    Settings.Set(KeyLast, DateTime.Now.ToString("dd/MM HH:mm") + " · " + txt);
                    Log.Info("Manutenção ao ligar: " + txt);
                    if (onDone != null) onDone(txt);
                }
                catch (Exception e) { Log.Error("Manutenção ao ligar", e); }
            });
        }
    }
}
