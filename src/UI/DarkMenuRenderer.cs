using System.Drawing;
using System.Windows.Forms;

namespace Cylelix.UI
{
    /// <summary>Desenha menus (bandeja, listas suspensas) no visual escuro do tema.</summary>
    public class DarkMenuRenderer : ToolStripRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (var b = new SolidBrush(Theme.Card)) e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using (var p = new Pen(Theme.Border)) e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        // The margin keeps the menu background; the check is drawn by OnRenderItemCheck.
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) { }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Selected covers both the hovered item and the one whose submenu is open.
            if (!e.Item.Selected || !e.Item.Enabled) return;
            Theme.Smooth(e.Graphics);
            Theme.FillRound(e.Graphics, Theme.A(Theme.Accent, 70), new RectangleF(Theme.S(3), 1, e.Item.Width - Theme.S(6), e.Item.Height - 2), Theme.S(6));
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = !e.Item.Enabled ? Theme.Faint : e.Item.Selected ? Color.White : Theme.Fore;
            base.OnRenderItemText(e);
            // With no check or image margin there is nowhere left for the mark, so a checked item
            // gets it at the right end.
            var m = e.Item as ToolStripMenuItem;
            var dd = e.ToolStrip as ToolStripDropDownMenu;
            if (m != null && m.Checked && dd != null && !dd.ShowCheckMargin && !dd.ShowImageMargin)
                Check(e.Graphics, new Rectangle(m.Width - Theme.S(28), (m.Height - Theme.S(16)) / 2, Theme.S(16), Theme.S(16)));
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            var r = e.ImageRectangle;
            int s = Theme.S(16);
            Check(e.Graphics, new Rectangle(r.X + (r.Width - s) / 2, r.Y + (r.Height - s) / 2, s, s));
        }

        static void Check(Graphics g, Rectangle r)
        {
            Theme.Smooth(g);
            Icons.Draw(g, "check", r, Theme.Accent2, 1.2f);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = e.Item != null && e.Item.Selected ? Color.White : Theme.Dim;
            base.OnRenderArrow(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            int y = e.Item.Height / 2;
            using (var p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, Theme.S(8), y, e.Item.Width - Theme.S(8), y);
        }
    }
}
