/*
 * Lists installed programs that have newer versions through AppUpdater and upgrades the checked
 * ones one after another. Scan clears the page and shows an info card, then asks AppUpdater.List
 * for updates inside Ui.Work and rebuilds the summary, one CheckRow per update, and the log.
 * UpdateSelected walks the checked rows and calls AppUpdater.Upgrade for each. Both methods share
 * the _busy flag, so a click during a running scan or update is ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI.Pages
{
    /// <summary>Atualizador de apps - roda o winget sozinho, pra não precisar abrir o site de cada programa.</summary>
    public class UpdatesPage : Page
    {
        private readonly SectionHeader _summary = new SectionHeader("Programas desatualizados");
        private readonly List<CheckRow> _rows = new List<CheckRow>();
        /// <summary>
        /// _summary and _log are created once and added again after each scan rebuilds the page.
        /// </summary>
        private readonly LogBox _log = new LogBox { BoxHeight = Theme.S(150) };
        /// <summary>
        /// Holds at most one info card; ShowInfo removes and disposes the previous one.
        /// </summary>
        private ActionCard _info;
        /// <summary>
        /// Prevents Scan and UpdateSelected from overlapping when buttons are clicked repeatedly.
        /// </summary>
        private bool _busy;

        public UpdatesPage()
            : base("Atualizar programas", "Programa desatualizado pode ter falha de segurança e ficar mais lento. Atualize tudo de uma vez, sem abrir site nenhum.")
        {
            // The returned tasks are discarded, and the _busy check inside each method prevents
            // overlapping runs.
            Header.AddButton("Procurar de novo", "refresh", ButtonKind.Secondary, () => { _ = Scan(); });
            Header.AddButton("Atualizar selecionados", "download", ButtonKind.Primary, () => { _ = UpdateSelected(); });
        }

        /// <summary>
        /// The first scan starts when the page is first shown, not when it is constructed.
        /// </summary>
        protected override void FirstShow()
        {
            _ = Scan();
        }

        private void ShowInfo(string title, string body, string glyph, bool storeButton)
        {
            if (_info != null) { Body.Controls.Remove(_info); _info.Dispose(); }
            _info = new ActionCard(title, body, glyph);
            if (storeButton)
                _info.AddButton("Instalar pela Microsoft Store", "download", ButtonKind.Primary, () => LicensePage.OpenUrl("ms-windows-store://pdp/?productid=9NBLGGH4NNS1"));
            Body.Add(_info);
        }

        private async Task Scan()
        {
            if (_busy) return;
            _busy = true;
            try
            {
                Body.SuspendLayout();
                Body.Clear(_log, _summary);
                _rows.Clear();
                // Set to null so the next ShowInfo does not try to remove a card that Clear
                // already took away.
                _info = null;
                Body.ResumeLayout();

                // Without winget the page stops at an explanatory card with a store button, and
                // finally still resets _busy.
                if (!AppUpdater.Available)
                {
                    ShowInfo("Falta o \"Instalador de Aplicativo\" da Microsoft",
                        "O atualizador usa o winget, a ferramenta oficial da Microsoft para instalar e atualizar programas. Ele já vem no Windows 11; no Windows 10, instale o \"Instalador de Aplicativo\" (grátis) pela Microsoft Store e volte aqui.",
                        "warning", true);
                    return;
                }

                ShowInfo("Procurando atualizações...", "Conferindo os programas instalados com a lista oficial. Leva de 10 a 30 segundos.", "search", false);
                // An exception from List lands in the catch below and is shown as a warning card.
                var found = await Ui.Work("Procurando programas desatualizados...", () => AppUpdater.List(null));

                // The loading card is cleared the same way before the results are built.
                Body.SuspendLayout();
                Body.Clear(_log, _summary);
                _info = null;
                Body.Add(_summary);

                if (found.Count == 0)
                {
                    _summary.Text = "Tudo atualizado";
                    _summary.Sub = "Nenhum programa com versão nova. Volte aqui de vez em quando.";
                }
                else
                {
                    _summary.Text = found.Count == 1 ? "1 programa com versão nova" : found.Count + " programas com versão nova";
                    _summary.Sub = "Marque o que quer atualizar e clique em \"Atualizar selecionados\". Feche os programas antes (por exemplo, o navegador).";
                    foreach (var u in found)
                    {
                        // A version reported as "Unknown" or "Desconhecido" is shown as unknown
                        // instead of printed.
                        var known = !u.Version.Equals("Unknown", StringComparison.OrdinalIgnoreCase) && !u.Version.Equals("Desconhecido", StringComparison.OrdinalIgnoreCase);
                        // Rows start checked, so the default action updates everything found. Item
                        // keeps the AppUpdate for UpdateSelected.
                        var row = new CheckRow(u.Name, (known ? "Versão " + u.Version : "Versão atual desconhecida") + "  →  " + u.Available, true) { Item = u };
                        row.SetRight(u.Available, Theme.Accent2);
                        _rows.Add(row);
                        Body.Add(row);
                    }
                }
                Body.Add(_log);
                Body.ResumeLayout();
                Body.PerformLayout();
                Ui.Status(found.Count == 0 ? "Todos os programas estão atualizados." : string.Format("{0} programa(s) com versão nova.", found.Count), false);
            }
            catch (Exception ex)
            {
                ShowInfo("Não foi possível procurar agora", ex.Message, "warning", false);
                Ui.Status("Pronto", false);
            }
            finally { _busy = false; }
        }

        private async Task UpdateSelected()
        {
            if (_busy) return;
            // Only checked rows that carry an AppUpdate are taken; rows already updated have been
            // unchecked and disabled.
            var sel = _rows.Where(r => r.Checked && r.Item is AppUpdate).ToList();
            if (sel.Count == 0)
            {
                Ui.Info("Nada selecionado", "Marque pelo menos um programa na lista.");
                return;
            }
            // Declining leaves _busy untouched, because it is set only after confirmation.
            if (!Ui.Confirm("Atualizar programas", string.Format("Vou atualizar {0} programa(s) em modo silencioso.\n\nFeche esses programas antes, senão a atualização pode falhar. Continuar?", sel.Count), "Atualizar"))
                return;

            _busy = true;
            int ok = 0;
            try
            {
                foreach (var row in sel)
                {
                    var u = (AppUpdate)row.Item;
                    row.SetRight("atualizando...", Theme.Warn);
                    _log.Append("Atualizando " + u.Name + "...");
                    // Updates run one at a time. Upgrade's output lines are discarded and only its
                    // true or false result is used.
                    bool done = await Ui.Work("Atualizando " + u.Name + "...", () => AppUpdater.Upgrade(u, line => { }));
                    // A success unchecks and disables the row so a second click does not update it
                    // again. A failure leaves it checked for a retry.
                    if (done) { ok++; row.SetRight("atualizado ✓", Theme.Good); row.Checked = false; row.Enabled = false; _log.Append("✓ " + u.Name + " atualizado para " + u.Available); }
                    else { row.SetRight("não atualizou", Theme.Bad); _log.Append("✗ " + u.Name + ": não foi possível (o programa pode estar aberto)."); }
                }
                // Reports successes out of the selected rows, for example "2 de 3" when one
                // upgrade failed.
                Ui.Status(string.Format("{0} de {1} programa(s) atualizado(s).", ok, sel.Count), false);
            }
            finally { _busy = false; }
        }
    }
}
