/*
 * Lists the programs StartupManager reports as launching with Windows, one StartupRow per entry,
 * under a header with a count. Each row's toggle calls StartupManager.SetEnabled for its item,
 * then re-syncs the switch and recounts enabled items. Reload rebuilds the whole list on first
 * show and from the header button. StartupRow draws an initial tile, the name, the publisher and
 * location, and the command, with colours that follow the item's Enabled flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI.Pages
{
    public class StartupPage : Page
    {
        /// <summary>
        /// Kept across reloads and re-added at the top of the body on each rebuild.
        /// </summary>
        private readonly SectionHeader _summary = new SectionHeader("Programas que abrem com o Windows");

        public StartupPage() : base("Inicialização", "Cada programa desligado aqui deixa o Windows ligar mais rápido. Nada é apagado: dá para religar quando quiser.")
        {
            Header.AddButton("Atualizar", "refresh", ButtonKind.Secondary, () => Reload());
        }

        protected override void FirstShow() { Reload(); }

        private async System.Threading.Tasks.Task Reload()
        {
            // The returned list is captured by every row's toggle handler, and the counts are
            // taken from it.
            var items = await Ui.Work("Lendo programas da inicialização...", () => StartupManager.List());
            Body.SuspendLayout();
            Body.Clear(_summary);
            Body.Add(_summary);
            _summary.Sub = "Dica: mantenha ligados antivírus, drivers de áudio/vídeo e touchpad. Desligue launchers de jogos, Spotify, Teams, Discord, atualizadores e similares.";
            foreach (var it in items)
            {
                var row = new StartupRow(it);
                // The handler closes over this row's item, the row itself and the full items list.
                row.Switch.Toggled += on =>
                {
                    try
                    {
                        StartupManager.SetEnabled(it, on);
                        // The switch is set back to it.Enabled, so it reflects the item's state as
                        // SetEnabled left it rather than just the requested position.
                        row.Switch.Checked = it.Enabled;
                        // The count is recomputed over all items so the header stays accurate
                        // after each toggle.
                        UpdateSummary(items.Count(i => i.Enabled), items.Count);
                        Ui.Status((on ? "Ativado na inicialização: " : "Desativado na inicialização: ") + it.DisplayName, false);
                    }
                    catch (Exception ex) { Ui.Error("Não foi possível alterar", ex.Message); }
                };
                Body.Add(row);
            }
            // With no entries the only content is the summary header plus this message.
            if (items.Count == 0) Body.Add(new SectionHeader("Nenhum programa encontrado na inicialização."));
            Body.ResumeLayout(); Body.PerformLayout();
            // The header count is written after layout resumes; for 3 of 12 enabled it reads "3 de
            // 12 programas abrem com o Windows".
            UpdateSummary(items.Count(i => i.Enabled), items.Count);
        }

        private void UpdateSummary(int on, int total)
        {
            _summary.Text = string.Format("{0} de {1} programas abrem com o Windows", on, total);
            _summary.Invalidate();
        }
    }

    public class StartupRow : NControl, IAutoHeight
    {
        private readonly StartupItem _item;
        /// <summary>
        /// Public so the page can subscribe to Toggled.
        /// </summary>
        public readonly Toggle Switch = new Toggle();

        public StartupRow(StartupItem item)
        {
            _item = item;
            Switch.Checked = item.Enabled;
            Controls.Add(Switch);
        }

        private int Pad { get { return Theme.S(16); } }

        public int HeightFor(int width) { return Theme.S(74); }

        protected override void OnLayout(LayoutEventArgs e)
        {
            // The switch is right-aligned inside the padding and vertically centred in the row.
            Switch.Location = new Point(Width - Pad - Switch.Width, (Height - Switch.Height) / 2);
            base.OnLayout(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            var r = new RectangleF(0, 0, Width - 1, Height - 1);
            // The card accent is Accent2 for enabled items and Accent otherwise.
            Theme.DrawCard(g, r, Theme.S(12), _item.Enabled ? Theme.Accent2 : Theme.Accent, Hover);

            var initial = new RectangleF(Pad, Height / 2f - Theme.S(17), Theme.S(34), Theme.S(34));
            Color accent = _item.Enabled ? Theme.Accent2 : Theme.Faint;
            Theme.FillRound(g, Theme.Mix(Theme.Card, accent, 0.14), initial, Theme.S(9));
            // The tile shows the name's first character in upper case, or "?" when the name is
            // null or empty.
            string ch = string.IsNullOrEmpty(_item.DisplayName) ? "?" : _item.DisplayName.Substring(0, 1).ToUpperInvariant();
            Theme.Text(g, ch, Theme.H2, accent, Rectangle.Round(initial), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            // The text width leaves room for the switch plus a 16-pixel gap before it.
            int tx = Pad + Theme.S(48), tw = Width - tx - Pad - Switch.Width - Theme.S(16);
            Theme.Text(g, _item.DisplayName, Theme.H2, _item.Enabled ? Theme.Fore : Theme.Dim, new Rectangle(tx, Theme.S(10), tw, Theme.S(22)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // Reads "Publisher · Location", or only the location when no publisher is known.
            string meta = (string.IsNullOrEmpty(_item.Publisher) ? "" : _item.Publisher + " · ") + _item.Location;
            Theme.Text(g, meta, Theme.Small, Theme.Dim, new Rectangle(tx, Theme.S(32), tw, Theme.S(18)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // PathEllipsis shortens the middle of the command line, so its start and end stay
            // visible.
            Theme.Text(g, _item.Command, Theme.Small, Theme.Faint, new Rectangle(tx, Theme.S(50), tw, Theme.S(18)), TextFormatFlags.PathEllipsis | TextFormatFlags.VerticalCenter);
        }
    }
}
