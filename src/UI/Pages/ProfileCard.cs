/*
 * Paints one profile as a card: a glyph tile, the name, tagline and description, a check-marked
 * list of highlights and, when Active is set, a "PERFIL ATIVO" pill badge. Below them is a
 * full-width button that calls the supplied callback. Layout only places the button along the
 * bottom edge. Everything else is drawn in OnPaint at fixed scaled offsets from the top, so the
 * fixed height from HeightFor has to leave room for that content. HoverAmount from the base class
 * brightens the top glow and the icon tile.
 */
using System;
using System.Drawing;
using Cylelix.Core;

namespace Cylelix.UI.Pages
{
    /// <summary>Cartão de perfil com botão para ativar.</summary>
    public class ProfileCard : Card, IAutoHeight
    {
        public readonly Profile Profile;
        public readonly NButton Button;
        /// <summary>
        /// Only OnPaint reads this field, and assigning a field triggers nothing, so whoever
        /// changes it must invalidate the card for the badge to appear or disappear.
        /// </summary>
        public bool Active;
        /// <summary>
        /// Shared tint for the glow, the icon tile, the tagline colour mix and the highlight check
        /// marks.
        /// </summary>
        private readonly Color _color;

        public ProfileCard(Profile p, Color color, Action onActivate)
        {
            Profile = p;
            _color = color;
            Glow = color;
            Button = new NButton("Ativar perfil", "bolt", ButtonKind.Primary);
            // The handler ignores sender and args and just invokes onActivate.
            Button.Click += (s, e) => onActivate();
            Controls.Add(Button);
        }

        private int Pad { get { return Theme.S(24); } }

        /// <summary>
        /// The width is ignored because the content is fixed. At scale 1 the button top sits at 470
        /// - 24 - 42 = 404, and highlight rows start at 236 with a 30 step and 22 height, so five
        /// highlights fit above the button (the last ends at 378).
        /// </summary>
        public int HeightFor(int width) { return Theme.S(470); }

        protected override void OnLayout(System.Windows.Forms.LayoutEventArgs e)
        {
            // Button is null until the constructor body assigns it. The button spans the card
            // minus Pad on each side, is 42 tall, and its bottom edge sits Pad above the card's
            // bottom.
            if (Button != null) Button.SetBounds(Pad, Height - Pad - Theme.S(42), Width - Pad * 2, Theme.S(42));
            base.OnLayout(e);
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            Theme.Smooth(g);

            // brilho no topo do cartão
            var state = g.Save();
            // Clips to the card's rounded outline so the glow cannot spill past the corners; the
            // saved state is restored right after so later drawing is not clipped.
            using (var clip = Theme.Round(new RectangleF(0, 0, Width - 1, Height - 1), Radius))
                g.SetClip(clip, System.Drawing.Drawing2D.CombineMode.Intersect);
            // Glow alpha grows from 55 at HoverAmount 0 to 90 at HoverAmount 1.
            Theme.Glow(g, new PointF(Width / 2f, Theme.S(70)), Theme.S(170), _color, (int)(55 + 35 * HoverAmount));
            g.Restore(state);

            // ícone em mosaico
            var orb = new RectangleF(Width / 2f - Theme.S(36), Theme.S(34), Theme.S(72), Theme.S(72));
            // Tile strength goes from 0.8 at rest to 1.0 at full hover.
            Theme.IconTile(g, orb, Profile.Glyph, _color, 0.8f + 0.2f * HoverAmount);

            Theme.Text(g, Profile.Name, Theme.Title, Theme.Fore,
                new Rectangle(0, Theme.S(118), Width, Theme.S(36)), System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter);
            Theme.Text(g, Profile.Tagline, Theme.SmallBold2, Theme.Mix(_color, Color.White, 0.3),
                new Rectangle(0, Theme.S(154), Width, Theme.S(22)), System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter);
            Theme.Text(g, Profile.Description, Theme.Small, Theme.Dim,
                new Rectangle(Pad, Theme.S(184), Width - Pad * 2, Theme.S(40)), System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.WordBreak);

            int y = Theme.S(236);
            // Each highlight gets a check icon and one ellipsized text line; y advances 30 scaled
            // pixels per item, with no limit on count.
            foreach (var h in Profile.Highlights)
            {
                Icons.Draw(g, "check", new RectangleF(Pad, y + Theme.S(3), Theme.S(16), Theme.S(16)), _color, 1f);
                Theme.Text(g, h, Theme.Body, Theme.Ice, new Rectangle(Pad + Theme.S(26), y, Width - Pad * 2 - Theme.S(26), Theme.S(22)),
                    System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.VerticalCenter);
                y += Theme.S(30);
            }

            if (Active)
            {
                // selo "Perfil ativo" no canto superior direito
                string txt = "PERFIL ATIVO";
                // The text is measured with unbounded width so it never wraps, and 20 is added for
                // 10 pixels of padding on each side.
                int w = Theme.Measure(txt, Theme.Tiny, int.MaxValue).Width + Theme.S(20);
                // The right edge is Width - Pad + 8, so at scale 1 the badge ends 16 pixels from
                // the card's right border, inside the padding.
                RectangleF b = new RectangleF(Width - Pad - w + Theme.S(8), Theme.S(18), w, Theme.S(22));
                // A corner radius of half the height turns the rectangle into a pill.
                Theme.FillRound(g, Theme.A(Theme.Good, 40), b, b.Height / 2);
                Theme.DrawRound(g, Theme.Good, b, b.Height / 2);
                Theme.Text(g, txt, Theme.Tiny, Theme.Good, Rectangle.Round(b), System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter);
            }
        }
    }
}
