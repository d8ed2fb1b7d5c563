using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI
{
    /// <summary>
    /// Fachada da interface usada pelas páginas e pela ponte web: barra de status, diálogos,
    /// trabalho fora da thread de UI, ponto de restauração e as linhas de ajuste.
    /// </summary>
    public static class Ui
    {
        static MainForm _main;
        /// <summary>
        /// The UI thread's context, taken when the main window registers itself, for posts made
        /// while the window has no handle.
        /// </summary>
        static SynchronizationContext _ui;
        static int _working;

        public static MainForm Main
        {
            get { return _main; }
            set { _main = value; _ui = SynchronizationContext.Current ?? _ui; }
        }

        public static event Action<bool> MinimizedChanged;
        public static void RaiseMinimized(bool minimized) { MinimizedChanged?.Invoke(minimized); }

        /// <summary>Traz a janela à frente de todas as outras e lhe dá o foco.</summary>
        public static void ForceFront(Form f)
        {
            if (f == null || f.IsDisposed) return;
            // A moment as topmost lets Windows put the window above the foreground app.
            f.TopMost = true;
            f.TopMost = false;
            f.BringToFront();
            f.Activate();
        }

        /// <summary>Roda a ação na thread de UI, depois da mensagem atual.</summary>
        public static void Post(Action a)
        {
            Control c = _main;
            if (c == null && Application.OpenForms.Count > 0) c = Application.OpenForms[0];
            // A window that is gone drops the call: the posting threads only run while it lives.
            if (c != null && c.IsDisposed) return;
            if (c != null && c.IsHandleCreated)
            {
                try { c.BeginInvoke(a); } catch (InvalidOperationException) { }
                return;
            }
            // No window handle yet (or none at all, as in tests): the UI context if known, else
            // right here.
            if (_ui != null) _ui.Post(s => a(), null);
            else a();
        }

        public static void Status(string text, bool busy = false)
        {
            var m = _main;
            if (m == null || m.IsDisposed) return;
            // Workers report progress too; the status bar is only touched on the UI thread.
            if (m.InvokeRequired) { Post(() => Status(text, busy)); return; }
            m.SetStatus(text, busy);
        }

        public static void Info(string title, string text) { Ask(title, text, "OK", null, false); }
        public static void Error(string text) { Error("Algo deu errado", text); }
        public static void Error(string title, string text) { Ask(title, text, "OK", null, false); }

        public static bool Confirm(string title, string text, string okText, bool danger = false)
        {
            return Ask(title, text, okText, "Cancelar", danger) == DialogResult.OK;
        }

        /// <summary>
        /// The new look asks in its own page while it is up and in front; otherwise the dark
        /// WinForms dialog.
        /// </summary>
        static DialogResult Ask(string title, string text, string ok, string cancel, bool danger)
        {
            var m = _main;
            if (m != null && !m.IsDisposed && m.InvokeRequired)
                return (DialogResult)m.Invoke(new Func<DialogResult>(() => Ask(title, text, ok, cancel, danger)));
            if (m != null && m.WebDialogsOk) return m.WebUi.Dialog(title, text, ok, cancel, danger);
            return DarkDialog.Show(m != null && !m.IsDisposed && m.Visible ? m : null, title, text, ok, cancel, danger);
        }

        /// <summary>
        /// Roda o trabalho fora da thread de UI com o status ocupado e devolve o resultado.
        /// Exceções, inclusive OperationCanceledException, chegam a quem chamou.
        /// </summary>
        public static async Task<T> Work<T>(string status, Func<T> work)
        {
            Interlocked.Increment(ref _working);
            Status(status, true);
            try { return await Task.Run(work); }
            finally
            {
                // Works can overlap; only the last one to finish clears the busy status.
                if (Interlocked.Decrement(ref _working) == 0) Status("Pronto", false);
            }
        }

        public static Task Work(string status, Action work)
        {
            return Work<object>(status, () => { work(); return null; });
        }

        /// <summary>
        /// Ponto de restauração antes de mexer no sistema (um por sessão). Se não der para criar,
        /// pergunta se segue sem ele; false = parar antes de mudar qualquer coisa.
        /// </summary>
        public static async Task<bool> EnsureSafetyAsync()
        {
            bool asked = false, ok;
            try { ok = await RestorePoint.EnsureAsync(s => { asked = true; Status(s, true); }); }
            catch (Exception ex) { Log.Error("Ponto de restauração", ex); ok = false; }
            // EnsureAsync says nothing when the point already exists, so the status is only reset
            // when it did.
            if (asked) Status(ok ? "Ponto de restauração criado." : "Pronto", false);
            return ok || Confirm("Ponto de restauração não criado",
                "Não foi possível criar um ponto de restauração do Windows agora.\n\nCada ajuste do IxsaLio continua podendo ser desfeito pelo próprio app. Continuar mesmo assim?",
                "Continuar", true);
        }

        /// <summary>Liga o pedido da linha à aplicação do ajuste (par clássico de WebBridge.ApplyOne).</summary>
        public static void BindTweakRow(TweakRow row)
        {
            row.Requested += async (r, apply) =>
            {
                var t = r.Tweak;
                try
                {
                    // Advanced confirmation only when applying, before the safety step. Declining
                    // either leaves the switch as it was.
                    if (apply && t.Risk == Risk.Avancado && !Confirm("Ajuste avançado", t.Title + "\n\n" + t.Description + "\n\nEste ajuste é avançado. Aplicar mesmo assim?", "Aplicar", false)) return;
                    if (apply && !await EnsureSafetyAsync()) return;
                    r.Switch.Busy = true;
                    await Work((apply ? "Aplicando: " : "Desfazendo: ") + t.Title, () => { if (apply) t.Apply(); else t.Revert(); });
                }
                catch (Exception ex) { Error(apply ? "Não foi possível aplicar" : "Não foi possível desfazer", ex.Message); }
                // The state is read again after the change, so the switch shows the real result.
                r.Switch.Checked = await Task.Run(() => t.SafeIsApplied());
                r.Switch.Busy = false;
                r.SyncWithSwitch();
            };
        }

        /// <summary>Lê o estado de cada ajuste fora da thread de UI e solta os interruptores.</summary>
        public static async Task LoadStates(List<TweakRow> rows)
        {
            var states = await Task.Run(() => rows.Select(r => r.Tweak.SafeIsApplied()).ToList());
            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].Switch.Checked = states[i];
                rows[i].Switch.Busy = false;
                rows[i].SyncWithSwitch();
            }
        }

        /// <summary>Aplica os recomendados que ainda não estão ativos (par clássico de WebBridge.ApplyRecommended).</summary>
        public static async Task ApplyRecommended(List<TweakRow> rows)
        {
            try
            {
                var todo = await Task.Run(() => rows.Where(r => r.Tweak.Recommended && !r.Tweak.SafeIsApplied()).ToList());
                if (todo.Count == 0) { Info("Aplicar recomendados", "Todos os recomendados já estão ativos."); return; }
                if (!await EnsureSafetyAsync()) return;
                int ok = 0;
                foreach (var r in todo)
                {
                    var t = r.Tweak;
                    r.Switch.Busy = true;
                    // A failure does not stop the rest; only tweaks read back as applied count.
                    await Work("Aplicando: " + t.Title, () => { try { t.Apply(); } catch (Exception ex) { Log.Error(t.Title, ex); } });
                    r.Switch.Checked = await Task.Run(() => t.SafeIsApplied());
                    r.Switch.Busy = false;
                    r.SyncWithSwitch();
                    if (r.Switch.Checked) ok++;
                }
                Status(string.Format("{0} ajuste(s) recomendados aplicados.", ok));
            }
            catch (Exception ex) { Error("Não foi possível aplicar", ex.Message); }
        }

        /// <summary>Escolha de arquivo; devolve o caminho ou null se cancelar.</summary>
        public static object Pick(string tag, string filter)
        {
            using (var dlg = new OpenFileDialog { Title = tag, Filter = filter })
                return dlg.ShowDialog(_main) == DialogResult.OK ? dlg.FileName : null;
        }

        /// <summary>Escolha de pasta; devolve o caminho ou null se cancelar.</summary>
        public static object PickFolder(string title)
        {
            using (var dlg = new FolderBrowserDialog { Description = title })
                return dlg.ShowDialog(_main) == DialogResult.OK ? dlg.SelectedPath : null;
        }
    }
}
