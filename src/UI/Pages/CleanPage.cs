/*
 * Shows one check row per cleaning target, measures each target's size and deletes the checked
 * ones. It also offers a weekly automatic cleanup toggle and a DISM component cleanup. Analyze,
 * Clean and DeepClean share the _working flag through SetBusy, so they return early while another
 * of them runs, and the header buttons and rows are disabled meanwhile. Each row's Item holds its
 * CleanTarget. Analyze writes sizes to the rows, and UpdateSummary totals LastSize for the header
 * whenever a box changes. Clean ends by re-running Analyze so the sizes reflect what was deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI.Pages
{
    public class CleanPage : Page
    {
        private readonly SectionHeader _summary = new SectionHeader("Arquivos encontrados",
            "Clique em Analisar para ver quanto espaço pode ser liberado.");
        private readonly LogBox _log = new LogBox { BoxHeight = Theme.S(180) };
        private readonly NButton _analyze;
        private readonly NButton _clean;
        private readonly List<CheckRow> _rows = new List<CheckRow>();
        private bool _working;
        private readonly ActionCard _auto;
        private readonly NButton _autoBtn;

        public CleanPage() : base("Limpeza",
            "Remove arquivos temporários e caches que só ocupam espaço. Arquivos em uso são pulados automaticamente.")
        {
            _analyze = Header.AddButton("Analisar", "search", ButtonKind.Secondary, () => Analyze());
            _clean = Header.AddButton("Limpar selecionados", "sparkles", ButtonKind.Primary, () => Clean());

            Body.Add(_summary);
            foreach (CleanTarget t in Cleaner.Targets)
            {
                // Item holds the CleanTarget that analysis, cleaning and the summary read back.
                var row = new CheckRow(t.Name, t.Description, t.DefaultChecked) { Item = t };
                // Ticking or unticking a row recomputes the selected total right away, without a
                // new analysis.
                row.CheckedChanged += _ => UpdateSummary();
                _rows.Add(row);
            }
            // The rows are placed in columns by the helper on TweaksPage instead of being added to
            // Body one by one.
            TweaksPage.AddInColumns(Body, _rows.Cast<Control>().ToList());

            var deep = new ActionCard("Limpeza profunda do Windows (DISM)",
                "Remove versões antigas de componentes que o Windows Update deixa para trás. Costuma liberar de 1 a 5 GB em PCs com muito tempo de uso. Leva de 5 a 20 minutos e não pode ser desfeita, mas é a mesma limpeza que o próprio Windows faz periodicamente.",
                "settings2");
            deep.AddButton("Executar limpeza profunda", "play", ButtonKind.Secondary, () => DeepClean());
            _auto = new ActionCard("Limpeza automática semanal",
                "O Windows roda a limpeza sozinho todo domingo ao meio-dia (ou assim que o PC ligar, se estava desligado). Limpa temporários, cache de atualizações, relatórios de erro e logs antigos, sem abrir janela.",
                "clock");
            _autoBtn = _auto.AddButton("Ativar limpeza automática", "clock", ButtonKind.Primary, () => ToggleAuto());
            Body.Add(new SectionHeader("Automático", null));
            Body.Add(_auto);
            Body.Add(new SectionHeader("Avançado", null));
            Body.Add(deep);
            Body.Add(_log);
        }

        protected override void FirstShow()
        {
            // Both start without awaiting, so the size analysis and the automatic-cleanup state
            // load side by side.
            _ = Analyze();
            _ = RefreshAuto();
        }

        private async Task RefreshAuto()
        {
            // The enabled state is read through Task.Run, away from the UI thread. The button,
            // title and color below are then set from that result after the await.
            bool on = await System.Threading.Tasks.Task.Run(() => AutoClean.IsEnabled);
            string last = AutoClean.LastRun;
            _autoBtn.Text = on ? "Desativar limpeza automática" : "Ativar limpeza automática";
            _autoBtn.Kind = on ? ButtonKind.Secondary : ButtonKind.Primary;
            _auto.Title = "Limpeza automática semanal" + (on ? "  ·  ATIVA" : "");
            _auto.GlyphColor = on ? Theme.Good : Theme.Accent2;
            // The last-run line is appended only while the body has no "Última limpeza" text, so
            // repeated refreshes never stack copies of it.
            if (last != null && !_auto.Body.Contains("Última limpeza")) _auto.Body += "\n\nÚltima limpeza automática: " + last;
            _autoBtn.Invalidate();
            _auto.Relayout();
        }

        private async Task ToggleAuto()
        {
            try
            {
                // The current state is read fresh at click time, not from the button label, and
                // the action taken is its opposite.
                bool on = await System.Threading.Tasks.Task.Run(() => AutoClean.IsEnabled);
                if (on)
                    await Ui.Work("Desativando limpeza automática...", () => AutoClean.Disable());
                else
                {
                    // The tip is shown only when Installer reports the program is not installed.
                    // Enabling goes ahead either way.
                    if (!Installer.IsInstalled)
                        Ui.Info("Dica", "Para a limpeza automática nunca falhar, deixe o Cylelix instalado (Reparo e segurança › Instalar no PC). Se você mover o arquivo do programa de lugar, ative de novo.");
                    await Ui.Work("Ativando limpeza automática...", () => AutoClean.Enable());
                }
                Ui.Status(on ? "Limpeza automática desativada." : "Limpeza automática ativada: todo domingo.");
            }
            catch (Exception ex) { Ui.Error("Não foi possível alterar", ex.Message); }
            // Runs both after success and after a caught failure, so the button and title show the
            // state AutoClean reports whether or not the change worked.
            await RefreshAuto();
        }

        private void UpdateSummary()
        {
            // Example: checked rows of 200 MB and 50 MB, out of 1 GB across all rows, give
            // "Selecionado: 250 MB" and a 1 GB total line.
            long sel = _rows.Where(r => r.Checked).Sum(r => ((CleanTarget)r.Item).LastSize);
            long all = _rows.Sum(r => ((CleanTarget)r.Item).LastSize);
            _summary.Text = "Selecionado: " + Format.Bytes(sel);
            _summary.Sub = "Total encontrado em todos os itens: " + Format.Bytes(all);
            _summary.Invalidate();
            Body.PerformLayout();
        }

        private void SetBusy(bool busy)
        {
            _working = busy;
            _analyze.Enabled = !busy;
            _clean.Enabled = !busy;
            // Rows are disabled as well, so boxes cannot be ticked or unticked while a run is
            // going.
            foreach (var r in _rows) r.Enabled = !busy;
        }

        private async Task Analyze()
        {
            if (_working) return;
            SetBusy(true);
            try
            {
                // All rows are marked first, so every pending target shows its state before the
                // slow one-by-one measuring starts.
                foreach (var r in _rows) r.SetRight("analisando...", Theme.Faint);
                foreach (var r in _rows)
                {
                    var t = (CleanTarget)r.Item;
                    long size = await Ui.Work("Analisando: " + t.Name, () => Cleaner.Analyze(t));
                    var procs = Cleaner.RunningBlockers(t);
                    // When running processes block the target, only the first name from
                    // RunningBlockers is shown, in the warning color. Otherwise an empty target is
                    // dimmed.
                    if (procs.Count > 0) r.SetRight(Format.Bytes(size) + " · feche " + procs[0], Theme.Warn);
                    else r.SetRight(Format.Bytes(size), size > 0 ? Theme.Fore : Theme.Faint);
                }
                UpdateSummary();
                Ui.Status("Análise concluída.");
            }
            finally { SetBusy(false); }
        }

        private async Task Clean()
        {
            if (_working) return;
            var sel = _rows.Where(r => r.Checked).ToList();
            if (sel.Count == 0) { Ui.Info("Nada selecionado", "Marque pelo menos um item para limpar."); return; }

            // The Recycle Bin target is recognised by its Id, and selecting it adds a warning to
            // the confirmation that the deletion cannot be undone.
            bool hasRecycle = sel.Any(r => ((CleanTarget)r.Item).Id == "recycle");
            if (!Ui.Confirm("Limpar arquivos",
                "Serão limpos:\n\n• " + string.Join("\n• ", sel.Select(r => r.Title)) +
                (hasRecycle ? "\n\nAtenção: o que está na Lixeira não poderá ser recuperado." : ""), "Limpar"))
                return;

            SetBusy(true);
            long freed = 0;
            var notes = new System.Collections.Generic.List<string>();
            try
            {
                foreach (var r in sel)
                {
                    var t = (CleanTarget)r.Item;
                    r.SetRight("limpando...", Theme.Accent2);
                    CleanResult res = await Ui.Work("Limpando: " + t.Name, () => Cleaner.Clean(t));
                    freed += res.BytesFreed;
                    // A target with a Note is shown as skipped and its note goes into the final
                    // dialog. Its BytesFreed is still added to freed.
                    if (res.Note != null) { notes.Add(t.Name + ": " + res.Note); r.SetRight("pulado", Theme.Warn); }
                    else r.SetRight("−" + Format.Bytes(res.BytesFreed), Theme.Good);
                    _log.Append(string.Format("{0}: {1} liberados ({2} arquivos; {3} em uso foram pulados)",
                        t.Name, Format.Bytes(res.BytesFreed), res.FilesDeleted, res.FilesSkipped));
                }
            }
            finally { SetBusy(false); }

            Ui.Status("Limpeza concluída: " + Format.Bytes(freed) + " liberados.");
            Ui.Info("Limpeza concluída", Format.Bytes(freed) + " liberados." +
                (notes.Count > 0 ? "\n\n" + string.Join("\n", notes) : "") +
                "\n\nAlguns arquivos ficam em uso pelo Windows e só podem ser apagados depois de reiniciar.");
            await Task.Delay(1500); // deixa o final da limpeza terminar de apagar pra remedir
            // Analyze is awaited only after the finally above has called SetBusy(false). If it ran
            // before that, its _working check would return at once and the sizes would stay stale.
            await Analyze();
        }

        private async Task DeepClean()
        {
            if (_working) return;
            if (!Ui.Confirm("Limpeza profunda (DISM)",
                "Vai rodar: DISM /Online /Cleanup-Image /StartComponentCleanup\n\n" +
                "Pode levar de 5 a 20 minutos. Não desligue o PC durante o processo.", "Executar"))
                return;

            SetBusy(true);
            // Free space on the system drive is sampled before and after DISM, and the difference
            // is reported. For example, 40 GB before and 42.5 GB after gives "2.5 GB liberados",
            // while zero or a drop gives the already-lean message.
            long before = SysInfo.SystemDrive.AvailableFreeSpace;
            try
            {
                _log.Append("> DISM /Online /Cleanup-Image /StartComponentCleanup");
                ShellResult res = await Ui.Work("Limpeza profunda em andamento (pode demorar)...",
                    () => Shell.Run(Shell.Exe("dism.exe"), "/Online /Cleanup-Image /StartComponentCleanup", _log.Append, 3600000));
                long delta = SysInfo.SystemDrive.AvailableFreeSpace - before;
                // When res.Ok is false, the exit code is written to the log and the dialog
                // switches to the warning title and points to the console.
                _log.Append(res.Ok ? "Concluído." : "DISM terminou com código " + res.ExitCode);
                Ui.Info(res.Ok ? "Limpeza profunda concluída" : "DISM terminou com aviso",
                    (delta > 0 ? Format.Bytes(delta) + " liberados." : "Pouco ou nenhum espaço extra: os componentes já estavam enxutos.") +
                    (res.Ok ? "" : "\n\nVeja os detalhes no console abaixo."));
            }
            finally { SetBusy(false); }
        }
    }
}
