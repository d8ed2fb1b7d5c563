/*
 * Routes command names sent by the web interface to their handlers. Run answers dialog replies,
 * file and folder pickers and ping directly, before any await, and passes the rest to RunCore.
 * Commands listed in Mutating pass through the _acting flag: a second one that arrives while the
 * first is still running is rejected. When a mutating command ends, even by throwing, the flag is
 * cleared and a "refresh" event is emitted. RunCore switches on the name and falls back to
 * RunPages, throwing when that returns an Unknown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cylelix.Core;

namespace Cylelix.UI.Web
{
    /// <summary>Ponte entre a interface web (web/*.html) e a lógica do otimizador.</summary>
    public partial class WebBridge
    {
        /// <summary>
        /// Dispatcher assíncrono. Com "dialog.open" o OpenFileDialog roda AQUI, no UI thread,
        /// e não dentro do await. Dentro de um async, a continuação pode voltar numa
        /// thread sem apartment STA e o diálogo levava segundos para aparecer, e às vezes nem
        /// aparecia. As demais funções já passam por await e recuperam o UI thread corretamente.
        /// </summary>
        public async Task<object> Run(string cmd, Dictionary<string, object> a)
        {
            // Stamped on every command, ping included, before any branch returns.
            _lastMsg = Environment.TickCount;
            if (cmd == "init") Started = true;
            if (cmd == "dialogAnswer")
            {
                // Passes the numeric dialog id and its ok flag back to the shell; the web side
                // gets null.
                _shell.Answer(Convert.ToInt32(a["id"]), Bool(a, "ok"));
                return null;
            }
            if (cmd == "dialog.open")
            {
                return Ui.Pick(Str(a, "tag"), Str(a, "filter") ?? "Todos os arquivos (*.*)|*.*");
            }
            if (cmd == "dialog.folder")
            {
                return Ui.PickFolder(Str(a, "title") ?? "Escolha uma pasta");
            }
            if (cmd == "ping") return null;
            // Commands outside Mutating skip the busy guard, so they may overlap with a running
            // action.
            if (!Mutating.Contains(cmd)) return await RunCore(cmd, a);
            // The command is rejected with this message rather than queued.
            if (_acting) throw new InvalidOperationException("Aguarde: ainda estou terminando a ação anterior.");
            _acting = true;
            try { return await RunCore(cmd, a); }
            finally
            {
                // Runs whether RunCore returns or throws, so a failed action never leaves the
                // bridge stuck as busy.
                _acting = false;
                _shell.Emit("refresh", null);
            }
        }

        private async Task<object> RunCore(string cmd, Dictionary<string, object> a)
        {
            switch (cmd)
            {
                // ---------------- inicialização ----------------
                case "dash": return await Dash();
                case "rail": SetRail(a); return null;
                case "look": return SetLook(a);
                case "switches": return await Switches();
                case "setSwitch": return await SetSwitch(Str(a, "id"), Bool(a, "on"));
                case "applyRec": return await ApplyRecommended(Str(a, "page"));
                case "optimize": return await Optimize();
                case "freeRam":
                    {
                        // The value returned by TrimMemory is reported to the user as megabytes.
                        long freed = await Ui.Work("Liberando memória RAM...", () => Cleaner.TrimMemory(-1));
                        return Msg(freed + " MB de RAM liberados.");
                    }
                // ---------------- primeiros passos ----------------
                case "tweaks": return await Tweaks(Str(a, "page"));
                case "apply": return await ApplyOne(Str(a, "id"), true);
                case "revert": return await ApplyOne(Str(a, "id"), false);
                case "clean": return await Clean();
                case "restore": return await Restore();
                case "web": _main.BackToWeb(); return null;
                // Opens the first tab (0) when no "tab" key is sent.
                case "settings": _main.OpenSettings(a.ContainsKey("tab") ? Convert.ToInt32(a["tab"]) : 0); return null;
                case "init": return await Init();
                case "classic": SetRail(a); _main.ShowClassic(Str(a, "page")); return null;
                case "overlayCfg":
                    // Only keys present are changed, so an empty argument set just reads the
                    // current overlay settings.
                    if (a.ContainsKey("pos")) Overlay.Position = Str(a, "pos");
                    if (a.ContainsKey("mode")) Overlay.Mode = Str(a, "mode");
                    return new Dictionary<string, object> { { "pos", Overlay.Position }, { "mode", Overlay.Mode } };
                default:
                    // RunPages returns an Unknown instance for names it does not handle either.
                    var page = await RunPages(cmd, a);
                    if (!(page is Unknown)) return page;
                    throw new InvalidOperationException("Comando desconhecido: " + cmd);
            }
        }
    }
}
