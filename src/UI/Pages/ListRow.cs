/*
 * Draws one card-style list row: a glyph tile, a title and subtitle, a large right-hand value, and
 * optionally a progress bar and a button. The nullable `Bar` decides the row's height and text
 * placement. The drawn bar animates toward `Bar` through `StepMore`, starting from zero.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cylelix.UI.Pages
{
    /// <summary>
    /// Linha de lista: ícone, título, subtítulo, valor à direita, barra e botão opcionais.
    /// </summary>
    public class ListRow : NControl, IAutoHeight
    {
        public string GlyphChar;
        public string Title;
        public string Sub;
        public string RightText;
        /// <summary>
        /// A fraction of the full track. Null hides the bar and shortens the row, and values above
        /// 1 are drawn as a full bar.
        /// </summary>
        public float? Bar;
        /// <summary>
        /// Null when no button label was given; the layout and the right column check for this.
        /// </summary>
        public readonly NButton Button;
        /// <summary>
        /// The animated fill starts at 0, so a bar grows in after it appears.
        /// </summary>
        float _bar;
        public Color Color = Theme.Accent2;
        public Color RightColor = Theme.Fore;

        public ListRow(string glyph, string title, string sub, string right, string button = null, Action onButton = null) {
            GlyphChar = glyph;
            Title = title;
            Sub = sub;
            RightText = right;
            if (button != null) {
                Button = new NButton(button, null, ButtonKind.Secondary) { Height = Theme.S(32) };
                Button.Click += (s, e) => onButton?.Invoke();
                // Hovering the child button also marks the row as hovered, which keeps the card
                // highlighted while the pointer is on the button.
                Button.MouseEnter += (s, e) => {
                    Hover = true;
                    Kick();
                };
                Controls.Add(Button);
            }
            // `StepMore` reads `Bar` on every step, so a `Bar` set by an object initializer after
            // construction is still animated toward.
            Kick();
        }

        public int HeightFor(int width) {
            // The bar adds S(12) of height: 78 instead of 66.
            return Theme.S(Bar.HasValue ? 78 : 66);
        }

        protected override bool StepMore(float dt) {
            float target = Bar.GetValueOrDefault();
            _bar = Anim.Approach(_bar, target, dt, 5f);
            // Animation stops only when the value exactly equals the target.
            return _bar != target;
        }

        protected override void OnLayout(LayoutEventArgs e) {
            if (Button != null) {
                // The button is at least S(110) wide, sits S(18) from the right edge and is
                // centred vertically.
                Button.Width = Math.Max(Button.PreferredWidth, Theme.S(110));
                Button.Location = new Point(Width - Theme.S(18) - Button.Width, (Height - Button.Height) / 2);
            }
            base.OnLayout(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            Theme.Smooth(g);
            Theme.DrawCard(g, new RectangleF(0, 0, Width - 1, Height - 1), Theme.S(14), Color, HoverT);

            int pad = Theme.S(18);
            Theme.IconTile(g, new RectangleF(pad, (Height - Theme.S(38)) / 2f, Theme.S(38), Theme.S(38)),
                GlyphChar, Color, 0.4f + 0.4f * HoverT, null);

            int textX = pad + Theme.S(52);
            // The right column reserves S(170) for the value plus the button width and a S(16)
            // gap.
            int rightW = Theme.S(170) + (Button != null ? Button.Width + Theme.S(16) : 0);
            int textW = Width - textX - rightW - pad;
            // With a bar, the text is pinned near the top to leave room below. Without one, the
            // S(40) text block is centred.
            int top = Bar.HasValue ? Theme.S(12) : (Height - Theme.S(40)) / 2;

            Theme.Text(g, Title, Theme.SmallBold2, Theme.Fore,
                new Rectangle(textX, top, textW, Theme.S(22)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, Sub, Theme.Small, Theme.Dim,
                new Rectangle(textX, top + Theme.S(21), textW, Theme.S(18)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            if (Bar.HasValue) {
                RectangleF track = new RectangleF(textX, Height - Theme.S(18), textW, Theme.Sf(5));
                Theme.FillRound(g, Theme.Track, track, track.Height / 2);
                // The fill is capped at a full track and never narrower than its height, so it
                // shows as at least a dot.
                float fw = Math.Max(track.Height, track.Width * Math.Min(1f, _bar));
                Theme.FillRoundGradient(g, new RectangleF(track.X, track.Y, fw, track.Height), track.Height / 2,
                    Color, Theme.Mix(Color, Theme.Accent2, 0.5), 0);
            }

            // The value box is S(170) wide and ends left of any button, with its text aligned to
            // the right.
            Theme.Text(g, RightText, Theme.H1, RightColor,
                new Rectangle(Width - rightW - pad + Theme.S(10), 0, Theme.S(170), Height),
                TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
    }
}
