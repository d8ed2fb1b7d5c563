/*
 * Card showing an optional glyph tile, a title with an optional badge, wrapped body and note text,
 * an optional extra control and a row of buttons that wraps onto more lines. HeightFor predicts
 * the height from the same offsets that OnLayout uses to place the extra control and buttons.
 * OnPaint draws the text into the bands those offsets leave, so all three must change together.
 * Callers add buttons and the extra control, then call Relayout after changing content so the
 * parents ask for the height again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Cylelix.UI
{
    public class ActionCard : Card, IAutoHeight
    {
        public string Title, Body, Note;
        public string BadgeText; public Color BadgeColor = Theme.Accent2;
        public string GlyphChar; public Color GlyphColor = Theme.Accent2;
        public Control Extra;
        /// <summary>
        /// Kept in insertion order; layout places the buttons in this order, left to right.
        /// </summary>
        readonly List<NButton> _buttons = new List<NButton>();
        public ActionCard(string title, string body, string glyph = null)
        { Title = title; Body = body; GlyphChar = glyph; }

        public NButton AddButton(string text, string glyph, ButtonKind kind, Action onClick)
        {
            var b = new NButton(text, glyph, kind);
            b.Click += (s, e) => onClick();
            _buttons.Add(b);
            Controls.Add(b);
            return b;
        }
        public void SetExtra(Control c) { Extra = c; Controls.Add(c); }

        int Pad => Theme.S(22);
        /// <summary>
        /// Text, body and buttons start right of the S(52) glyph column only when a glyph is set.
        /// </summary>
        int TextLeft => GlyphChar == null ? Pad : Pad + Theme.S(52);

        /// <summary>
        /// Body plus note height, wrapped to the text column; OnPaint subtracts NoteHeight again to
        /// get the body rectangle alone.
        /// </summary>
        int BodyHeight(int width)
        {
            int bw = width - TextLeft - Pad;
            int h = string.IsNullOrEmpty(Body) ? 0 : Theme.Measure(Body, Theme.Body, bw).Height;
            return h + NoteHeight(width);
        }
        int NoteHeight(int width)
        {
            return string.IsNullOrEmpty(Note) ? 0 : Theme.S(6) + Theme.Measure(Note, Theme.Small, width - TextLeft - Pad).Height;
        }
        public int HeightFor(int width)
        {
            // S(26)+S(8) is the title band, the same S(34) that OnLayout starts from.
            int h = Pad + Theme.S(26) + Theme.S(8) + BodyHeight(width);
            if (Extra != null) h += Theme.S(14) + (Extra is IAutoHeight ah ? ah.HeightFor(width - Pad * 2) : Extra.Height);
            if (_buttons.Count > 0) h += Theme.S(18) + ButtonRowsHeight(width);
            return h + Pad;
        }
        // Texto de botão maior ou janela mais estreita quebra a linha: a altura tem de ser a mesma que o OnLayout calcula, senão o rodapé é cortado
        int ButtonRowsHeight(int width)
        {
            int x = TextLeft, rows = 1;
            foreach (var b in _buttons)
            {
                // A button wraps only when it overflows and is not first on its row, so one
                // over-wide button takes a row alone. With S(n)=n, width 400 and a glyph, two
                // 150-wide buttons go at x 74 and then 234; 234+150 > 378 wraps, giving 2 rows,
                // 2*38+10 = 86.
                if (x + b.PreferredWidth > width - Pad && x > TextLeft) { rows++; x = TextLeft; }
                x += b.PreferredWidth + Theme.S(10);
            }
            return rows * Theme.S(38) + (rows - 1) * Theme.S(10);
        }

        /// <summary>
        /// The parent and grandparent are laid out too, so containers that size this card through
        /// HeightFor pick up the new height.
        /// </summary>
        public void Relayout() { Invalidate(); PerformLayout(); Parent?.PerformLayout(); Parent?.Parent?.PerformLayout(); }

        protected override void OnLayout(LayoutEventArgs e)
        {
            if (_buttons == null) { base.OnLayout(e); return; }
            int y = Pad + Theme.S(34) + BodyHeight(Width);
            if (Extra != null)
            {
                y += Theme.S(14);
                int eh = Extra is IAutoHeight ah ? ah.HeightFor(Width - Pad * 2) : Extra.Height;
                Extra.SetBounds(Pad, y, Width - Pad * 2, eh); y += eh;
            }
            if (_buttons.Count > 0)
            {
                y += Theme.S(18);
                int x = TextLeft;
                foreach (var b in _buttons)
                {
                    int w = b.PreferredWidth;
                    // The row step S(48) is the button height 38 plus the gap 10, matching
                    // ButtonRowsHeight.
                    if (x + w > Width - Pad && x > TextLeft) { x = TextLeft; y += Theme.S(48); }
                    b.SetBounds(x, y, w, Theme.S(38));
                    x += w + Theme.S(10);
                }
            }
            base.OnLayout(e);
        }

        /// <summary>
        /// A width change alters text wrapping and button rows, so a resize forces a fresh layout.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); PerformLayout(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics; Theme.Smooth(g);

            if (GlyphChar != null)
                Theme.IconTile(g, new RectangleF(Pad, Pad, Theme.S(40), Theme.S(40)),
                    GlyphChar, GlyphColor, 0.5f + 0.5f * HoverAmount, null);

            // Title (+ optional badge)
            int tx = TextLeft;
            // The title width, capped to the available column, tells where the badge can sit.
            int tw = Math.Min(Theme.Measure(Title, Theme.H1, int.MaxValue).Width, Width - tx - Pad);
            Theme.Text(g, Title, Theme.H1, Theme.Fore,
                new Rectangle(tx, Pad + Theme.S(1), Width - tx - Pad, Theme.S(26)),
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // The badge is skipped unless at least S(120) stays free after the title.
            if (!string.IsNullOrEmpty(BadgeText) && tx + tw + Theme.S(120) < Width)
                TweakRow.Pill(g, tx + tw + Theme.S(10), Pad + Theme.S(5), BadgeText, BadgeColor);

            int bodyH = BodyHeight(Width) - NoteHeight(Width);
            if (!string.IsNullOrEmpty(Body))
                Theme.Text(g, Body, Theme.Body, Theme.Dim,
                    new Rectangle(tx, Pad + Theme.S(32), Width - tx - Pad, bodyH + 2), TextFormatFlags.WordBreak);
            // The note starts S(6) below the body, the same gap that NoteHeight includes.
            if (!string.IsNullOrEmpty(Note))
                Theme.Text(g, Note, Theme.Small, Theme.Faint,
                    new Rectangle(tx, Pad + Theme.S(32) + bodyH + Theme.S(6), Width - tx - Pad, NoteHeight(Width)),
                    TextFormatFlags.WordBreak);
        }
    }
}
