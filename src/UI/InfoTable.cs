/*
 * Paints a striped table of string rows, with an optional upper-case header, directly onto the
 * control without child controls. Columns share the inner width by weight, and the row count alone
 * fixes the height reported through HeightFor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Cylelix.UI
{
    public class InfoTable : NControl, IAutoHeight
    {
        public List<string[]> Rows = new List<string[]>();
        public string[] Header;
        public float[] ColWeights;
        public int LeftCols = 1;
        public Func<int, int, Color> CellColor;
        public InfoTable() { BackColor = Color.Transparent; }
        int RowH => Theme.S(30);
        public int HeightFor(int width) { return (Rows.Count + (Header != null ? 1 : 0)) * RowH + Theme.S(4); }
        /// <summary>
        /// Height depends on the row count, so the parent is laid out again.
        /// </summary>
        public void SetRows(List<string[]> rows) { Rows = rows; Invalidate(); Parent?.PerformLayout(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Smooth(g);
            // The column count is the widest of the header and the rows, or at least 2 when there
            // are no rows.
            int cols = Math.Max(Header?.Length ?? 0, Rows.Count > 0 ? Rows.Max(r => r.Length) : 2);
            var w = ColWeights ?? Enumerable.Repeat(1f, cols).ToArray();
            float sum = w.Sum();
            int y = 0;
            // Each call advances the captured y by one row, so the header must be drawn before the
            // data rows.
            Action<string[], bool, int> drawRow = (cells, header, rowIdx) =>
            {
                // The header passes index -1, so only data rows 0, 2, 4… get a stripe.
                if (!header && rowIdx % 2 == 0)
                    Theme.FillRound(g, Theme.A(Theme.Ice, 10), new RectangleF(0, y + 1, Width - 1, RowH - 2), Theme.S(7));
                int x = Theme.S(10);
                for (int c = 0; c < cells.Length && c < w.Length; c++)
                {
                    // Each column gets its weight's share of Width minus S(20); with an inner
                    // width of 400 and weights {2,1,1}, columns get 200, 100 and 100. Cells beyond
                    // the weight count are not drawn.
                    int cw = (int)((Width - Theme.S(20)) * w[c] / sum);
                    // Columns below LeftCols are left-aligned and the rest right-aligned in H2.
                    // Column 0 always uses Dim and Body, so CellColor is only asked from column 1.
                    bool left = c < LeftCols;
                    var col = header ? Theme.Faint : c == 0 ? Theme.Dim : (CellColor == null ? Theme.Fore : CellColor(rowIdx, c));
                    Font f = header ? Theme.Tiny : (c == 0 ? Theme.Body : left ? Theme.Small : Theme.H2);
                    TextFormatFlags fl = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | (left ? 0 : TextFormatFlags.Right);
                    Theme.Text(g, header ? cells[c].ToUpperInvariant() : cells[c], f, col, new Rectangle(x, y, cw - Theme.S(4), RowH), fl);
                    x += cw;
                }
                y += RowH;
            };
            if (Header != null) drawRow(Header, true, -1);
            for (int i = 0; i < Rows.Count; i++) drawRow(Rows[i], false, i);
        }
    }
}
