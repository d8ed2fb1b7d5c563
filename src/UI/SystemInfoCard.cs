/*
 * Paints a system-information card: a header with an icon tile, a title and the machine name, then
 * one row per (icon key, label, value) tuple, shading every other row. SetRows swaps the list,
 * repaints and asks the parent and grandparent to lay out again, because HeightFor depends on the
 * row count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Cylelix.UI
{
    // ───────── Informações do sistema ─────────
    public class SystemInfoCard : Card, IAutoHeight
    {
        int Pad { get { return Theme.S(22); } }
        int RowH { get { return Theme.S(30); } }
        int HeadH { get { return Theme.S(68); } }
        public List<Tuple<string,string,string>> Rows = new List<Tuple<string,string,string>>();
        public SystemInfoCard() { HoverGlow = true; }
        /// <summary>
        /// Height reserves at least five rows, so an empty or short list keeps the card's size.
        /// With 8 rows at unscaled sizes the height is 68 + 8*30 + 22 = 330.
        /// </summary>
        public int HeightFor(int width) { return HeadH + Math.Max(5, Rows.Count) * RowH + Pad; }
        public void SetRows(List<Tuple<string,string,string>> rows)
        {
            Rows = rows;
            Invalidate();
            // The containers only read the new HeightFor when they lay out again, so both levels
            // are asked.
            if (this.Parent != null) this.Parent.PerformLayout();
            if (this.Parent != null && this.Parent.Parent != null) this.Parent.Parent.PerformLayout();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            Theme.IconTile(g, new RectangleF(Pad, Pad, Theme.S(40), Theme.S(40)), "monitor", Theme.Accent2, 0.6f);
            Theme.Text(g, "Informações do sistema", Theme.H1, Theme.Fore,
                new Rectangle(Pad + Theme.S(52), Pad, Width - Pad * 2, Theme.S(24)));
            Theme.Text(g, Environment.MachineName, Theme.Small, Theme.Dim,
                new Rectangle(Pad + Theme.S(52), Pad + Theme.S(22), Width - Pad * 2, Theme.S(18)));
            int y = HeadH;
            for (int i = 0; i < Rows.Count; i++)
            {
                Tuple<string,string,string> row = Rows[i];
                // Even-index rows get a faint fill that reaches 8 scaled pixels past the padding
                // on each side.
                if (i % 2 == 0)
                    Theme.FillRound(g, Theme.A(Theme.Ice, 12), new RectangleF(Pad - Theme.S(8), y + 1, Width - Pad * 2 + Theme.S(16), RowH - 2), Theme.S(8));
                Icons.Draw(g, row.Item1, new RectangleF(Pad, y + (RowH - Theme.S(16)) / 2f, Theme.S(16), Theme.S(16)), Theme.Accent2);
                int lw = Theme.S(110);
                Theme.Text(g, row.Item2, Theme.Small, Theme.Dim,
                    new Rectangle(Pad + Theme.S(26), y, lw, RowH));
                // The value is right-aligned in the width left after the 26-pixel icon gutter and
                // the 110-pixel label column. Long text ends in an ellipsis.
                Theme.Text(g, row.Item3, Theme.SmallBold, Theme.Fore,
                    new Rectangle(Pad + Theme.S(26) + lw, y, Width - Pad * 2 - Theme.S(26) - lw, RowH),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                y += RowH;
            }
        }
    }
}
