/*
 * Draws a page header in one of two modes: a rounded banner with title, subtitle, optional glyph
 * capsule and right-aligned buttons, or, when Hero is set, a taller panel with a central tile,
 * circuit lines on both sides, a status chip and an optional status card. The constructor and the
 * Hero setter set Height and call Kick, and StepMore then advances _appear (the entrance progress)
 * and, in hero mode only, _time. OnLayout places the buttons, and OnPaint reads their positions to
 * bound the text and shape the banner. Hero painting is split into a static part, routed through
 * the shared _layer once the entrance ends, and a dynamic part drawn on every paint from _time.
 * The tile is kept in a bitmap rebuilt only when its size or Themes.Version changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Cylelix.UI
{
    /// <summary>
    /// Page header: a banner with title, subtitle, optional glyph and right-aligned buttons. With
    /// <see cref="Hero"/> it draws the taller Optimizer panel instead: the product tile between
    /// circuit lines that end in nodes, a backup status chip, an optional status card and animated
    /// light pulses.
    /// </summary>
    public class PageHeader : NControl, IAmbient, IFullWidth
    {
        /// <summary>
        /// Writing these fields directly does not repaint, unlike SetTitle and SetSubtitle. A null
        /// PageGlyph skips the glyph capsule and moves the text start from 96 to 26 past the
        /// banner's left edge.
        /// </summary>
        public string Title, Subtitle, PageGlyph;

        bool _hero;
        /// <summary>
        /// Switching mode also resizes the control to S(136) for hero or S(124) otherwise, and
        /// calls Kick so stepping resumes for the hero animation.
        /// </summary>
        public bool Hero
        {
            get { return _hero; }
            set { _hero = value; Height = value ? Theme.S(136) : Theme.S(124); Kick(); }
        }

        /// <summary>
        /// A null BadgeTitle means no status card. Even when it is set, Geo shows the card only
        /// when Width exceeds S(900).
        /// </summary>
        public string BadgeTitle, BadgeText;
        public Color BadgeColor = Theme.Warn;
        /// <summary>
        /// Kept in insertion order and also added to Controls. OnLayout places them from right to
        /// left, so the first button added ends up leftmost.
        /// </summary>
        readonly List<NButton> _buttons = new List<NButton>();

        /// <summary>
        /// Entrance progress from 0 toward 1. Painting passes it through EaseOutCubic to get text
        /// alpha and the slide offset.
        /// </summary>
        float _appear;
        /// <summary>
        /// The cached tile bitmap, with the tile size and theme version it was built for. -1 marks
        /// that nothing has been built yet.
        /// </summary>
        Bitmap _tileBmp; int _tileKey = -1, _tileVer = -1;
        readonly Layer _layer = new Layer();
        /// <summary>
        /// Accumulates only while the hero keeps ambient motion, so the sine phases of particles
        /// and pulses freeze when that stops.
        /// </summary>
        float _time;
        /// <summary>
        /// The seed is fixed and the generator is static, so each new instance takes the next
        /// values from one shared sequence. Headers created in the same order get the same
        /// particles on each run, but two instances differ.
        /// </summary>
        static readonly Random Rng = new Random(7);
        /// <summary>
        /// 26 particles in normalized 0..1 coordinates: X maps across a 660-wide band centred on
        /// the tile, Y is multiplied by Height. Speeds run from 0.02 to 0.07 per unit of _time, so
        /// a speed of 0.05 crosses the full height in 20 units.
        /// </summary>
        readonly PointF[] _particles = Enumerable.Range(0, 26).Select(_ => new PointF((float)Rng.NextDouble(), (float)Rng.NextDouble())).ToArray();
        readonly float[] _pSpeed = Enumerable.Range(0, 26).Select(_ => 0.02f + (float)Rng.NextDouble() * 0.05f).ToArray();

        /// <summary>
        /// Starts at the non-hero height. Kick starts the entrance stepping.
        /// </summary>
        public PageHeader(string title, string subtitle)
        {
            Title = title; Subtitle = subtitle;
            Height = Theme.S(124);
            Kick();
        }

        /// <summary>
        /// The click handler drops sender and args and calls onClick, so a null onClick throws only
        /// when the button is clicked. PerformLayout positions the new button at once, and the
        /// returned button lets the caller adjust it further.
        /// </summary>
        public NButton AddButton(string text, string glyph, ButtonKind kind, Action onClick)
        {
            var b = new NButton(text, glyph, kind);
            b.Click += (s, e) => onClick();
            _buttons.Add(b);
            Controls.Add(b);
            PerformLayout();
            return b;
        }
        public void SetSubtitle(string s) { Subtitle = s; Invalidate(); }
        public void SetTitle(string s) { Title = s; Invalidate(); }

        /// <summary>
        /// All three badge values change together, then one repaint.
        /// </summary>
        public void SetBadge(string title, string text, Color c)
        {
            BadgeTitle = title; BadgeText = text; BadgeColor = c;
            Invalidate();
        }

        /// <summary>
        /// Calling Kick again on visibility changes lets the stepping loop resume once the header
        /// is shown again.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            Kick();
        }

        /// <summary>
        /// Returns true while more frames are wanted: until _appear reaches 1, or for as long as
        /// the hero keeps ambient motion. The &amp;&amp; short-circuits, so KeepAmbient is never
        /// asked in banner mode, and _time advances only when it answers true.
        /// </summary>
        protected override bool StepMore(float dt)
        {
            _appear = Anim.Approach(_appear, 1f, dt, 3.5f);
            bool more = _hero && Anim.KeepAmbient(this);
            if (more) _time += dt;
            return _appear < 1f || more;
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            // In banner mode the start is S(52) from the right, which puts the buttons 24 units
            // inside the banner's right edge at Width − S(28). The hero has no banner and uses
            // S(28).
            int x = Width - Theme.S(_hero ? 28 : 52);
            // Hero buttons sit at a fixed top of S(36). Banner buttons start 19 units above the
            // banner's vertical centre.
            int y = _hero ? Theme.S(36) : (int)(Banner.Y + Banner.Height / 2 - Theme.S(19));
            // Walking backwards makes the last-added button rightmost. Each button takes its
            // PreferredWidth and leaves a 10-unit gap. In units where S(n) is n, Width 1000 with
            // buttons of 100 and 80 gives x = 948: the last button lands at 868, then x becomes
            // 858, and the first lands at 758.
            for (int i = _buttons.Count - 1; i >= 0; i--)
            {
                var b = _buttons[i];
                b.Width = b.PreferredWidth;
                x -= b.Width;
                b.Location = new Point(x, y);
                x -= Theme.S(10);
            }
            base.OnLayout(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            // The hero paints everything itself, so the banner title and subtitle below are never
            // drawn in that mode.
            if (_hero) { PaintHero(g); return; }
            float t = Anim.EaseOutCubic(_appear);
            // The text's right limit is 16 left of the leftmost button, or 24 inside the banner's
            // right edge when there are no buttons.
            int tx = _buttons.Count > 0 ? _buttons.Min(b => b.Left) - Theme.S(16) : (int)Banner.Right - Theme.S(24);
            // Both modes use the same _layer. The "b|" prefix keeps banner keys apart from hero
            // keys, and the key changes whenever the glyph or the button positions move. Title and
            // subtitle are not part of it because they are drawn afterwards, straight onto g.
            _layer.Draw(g, Width, Height, "b|" + PageGlyph + "|" + tx + "|" + (_buttons.Count > 0 ? _buttons.Min(b => b.Left) : 0), lg => PaintBanner(lg));
            // At _appear 0 the text starts 14 units to the right and transparent, then slides left
            // and fades in as t approaches 1.
            int lift = (int)((1f - t) * Theme.S(14));
            // 96 clears the glyph capsule, which sits at 22 and is 56 wide, with an 18-unit gap.
            int tl = (int)Banner.X + Theme.S(PageGlyph != null ? 96 : 26), tr = tx;
            // The title occupies a 36-high band 16 below the banner top. The subtitle sits at 52
            // and is shifted one more unit to the right. Both end in an ellipsis when they reach
            // tr.
            Theme.Text(g, Title, Theme.Title, Theme.A(Theme.Fore, (int)(255 * t)), new Rectangle(tl + lift, (int)Banner.Y + Theme.S(16), tr - tl, Theme.S(36)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, Subtitle, Theme.Body, Theme.A(Theme.Dim, (int)(255 * t)), new Rectangle(tl + lift + Theme.S(1), (int)Banner.Y + Theme.S(52), tr - tl, Theme.S(24)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        // ---------- Estilo "HUD": a lâmina de fundo vira um painel de circuito em holografia ----------

        RectangleF Banner => new RectangleF(Theme.S(28), Theme.S(18), Width - Theme.S(56), Theme.S(94));

        /// <summary>
        /// Paints the banner surface. The light theme gets a gradient plate and a faint large ring,
        /// and the dark theme gets a gradient fill. Glows, a dot grid, schematic traces and a top
        /// sheen follow, all clipped to the rounded shape. The dark theme adds a gradient border,
        /// and the glyph capsule comes last, outside the clip.
        /// </summary>
        void PaintBanner(Graphics g)
        {
            var r = Banner;
            // The 40 here is a raw pixel width, not passed through S: anything narrower paints
            // nothing.
            if (r.Width < 40) return;
            float rad = Theme.S(18);
            if (Theme.Lum)
            {
                // Tampa clara: uma placa de produto azul-marinho, sem o neon energético do escuro.
                using (var bg = Theme.Round(r, rad))
                using (var brush = new LinearGradientBrush(RectangleF.Inflate(r, 1, 1),
                    Theme.Accent, Theme.Mix(Theme.Accent, Theme.Hex("#0A34F0"), 0.7), 20f))
                    g.FillPath(brush, bg);

                // The clip set for the ring is undone by Restore, so the fill that follows is not
                // restricted by it.
                var st = g.Save();
                using (var clip = Theme.Round(r, rad)) g.SetClip(clip, CombineMode.Intersect);
                using (var arc = new Pen(Color.FromArgb(16, 255, 255, 255), Theme.Sf(50)))
                    g.DrawEllipse(arc, r.Right - Theme.S(210), r.Y - Theme.S(130), Theme.S(300), Theme.S(300));
                g.Restore(st);
            }
            using (var path = Theme.Round(r, rad))
            {
                if (!Theme.Lum)
                    using (var bg = new LinearGradientBrush(RectangleF.Inflate(r, 1, 1),
                        Theme.Mix(Theme.Card2, Theme.Accent, 0.10), Theme.Mix(Theme.Card, Theme.Bg, 0.30), 0f))
                        g.FillPath(bg, path);

                // The clip keeps the glows, dots and traces inside the rounded plate. gs is
                // restored at 177 before the border and capsule are drawn.
                var gs = g.Save();
                g.SetClip(path, CombineMode.Intersect);

                // Glows atmosféricos.
                Theme.Glow(g, new PointF(r.Right - Theme.S(120), r.Y + r.Height * 0.20f), Theme.S(230), Theme.Accent, 70);
                Theme.Glow(g, new PointF(r.Right - Theme.S(330), r.Bottom + Theme.S(30)), Theme.S(170), Theme.Accent2, 30);
                Theme.Glow(g, new PointF(r.X + Theme.S(50), r.Y + r.Height / 2), Theme.S(120), Theme.Accent2, 28);

                // Grade de pontos sutil.
                float step = Theme.Sf(16);
                // Columns run leftwards from the right edge and stop at 45% of the width. Fade
                // goes from about 1 near the right to 0 there. With Width 1000 and a step of 16,
                // the first column at offset 984 gets fade (984 − 450) / 550 ≈ 0.97, so alpha is
                // 36 of 38.
                for (float x = r.Right - step; x > r.X + r.Width * 0.45f; x -= step)
                {
                    float fade = (x - r.X - r.Width * 0.45f) / (r.Width * 0.55f);
                    using (var dot = new SolidBrush(Theme.A(Theme.Ice, (int)(38 * fade))))
                        for (float y = r.Y + step * 0.6f; y < r.Bottom; y += step)
                            g.FillEllipse(dot, x - Theme.Sf(1), y - Theme.Sf(1), Theme.Sf(2), Theme.Sf(2));
                }

                // Traçado esquemático por trás, mais discreto.
                float s = Theme.Sf(1);
                // The traces are anchored 30 left of the leftmost button, or 40 inside the right
                // edge when there are no buttons.
                float cx = _buttons.Count > 0 ? _buttons.Min(b => b.Left) - Theme.S(30) : r.Right - Theme.S(40);
                float cy = r.Y + r.Height / 2;
                // Traces reach 160·s left of cx. If that would enter the left 55% of the plate, cx
                // becomes −9999, which moves them far outside the clip so they are not seen.
                if (_buttons.Count > 0 && cx - 160 * s < r.X + r.Width * 0.55f) cx = -9999;
                using (var trace = new Pen(Theme.A(Theme.Accent2, 70), Theme.Sf(1.4f)))
                {
                    trace.LineJoin = LineJoin.Round;
                    // The two polylines step down-left. Their last points are exactly the two node
                    // positions circled in the loop below.
                    g.DrawLines(trace, new[] { new PointF(cx, cy - 26 * s), new PointF(cx - 60 * s, cy - 26 * s), new PointF(cx - 80 * s, cy - 6 * s), new PointF(cx - 150 * s, cy - 6 * s) });
                    g.DrawLines(trace, new[] { new PointF(cx + 20 * s, cy + 18 * s), new PointF(cx - 40 * s, cy + 18 * s), new PointF(cx - 58 * s, cy + 36 * s), new PointF(cx - 120 * s, cy + 36 * s) });
                    foreach (var n in new[] { new PointF(cx - 150 * s, cy - 6 * s), new PointF(cx - 120 * s, cy + 36 * s) })
                    {
                        g.DrawEllipse(trace, n.X - 3.5f * s, n.Y - 3.5f * s, 7 * s, 7 * s);
                        Theme.Glow(g, n, 9 * s, Theme.Accent2, 60);
                    }
                }

                // Brilho no topo da lâmina.
                using (var grad = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height * 0.5f + 2),
                    Color.FromArgb(16, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical))
                    g.FillRectangle(grad, r.X, r.Y, r.Width, r.Height * 0.5f);
                // Ends the clip, so the dark-theme border is drawn over the full path edge.
                g.Restore(gs);

                if (!Theme.Lum)
                    using (var border = new LinearGradientBrush(RectangleF.Inflate(r, 1, 1),
                        Theme.Mix(Theme.BorderHi, Theme.Accent2, 0.35), Theme.Border, 20f))
                    using (var pen = new Pen(border, 1f))
                        g.DrawPath(pen, path);
            }

            // Glifo numa cápsula de holografia.
            if (PageGlyph != null)
            {
                // A 56-unit square 22 inside the banner's left edge, centred vertically. The icon
                // is inset 15 on each side, leaving a 26-unit glyph.
                var c = new RectangleF(r.X + Theme.S(22), r.Y + r.Height / 2 - Theme.S(28), Theme.S(56), Theme.S(56));
                Theme.Glow(g, new PointF(c.X + c.Width / 2, c.Y + c.Height / 2), Theme.S(58), Theme.Accent, 80);
                using (var cp = Theme.Round(c, Theme.S(16)))
                {
                    using (var bg = new LinearGradientBrush(RectangleF.Inflate(c, 1, 1), Theme.Accent, Theme.Mix(Theme.Accent2, Theme.Accent, 0.25), 45))
                        g.FillPath(bg, cp);
                    using (var grad = new LinearGradientBrush(new RectangleF(c.X, c.Y - 1, c.Width, c.Height / 2 + 2),
                        Color.FromArgb(60, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical))
                    {
                        // The sheen rectangle is square-cornered, so it is clipped to the
                        // capsule's rounded path and restored right after.
                        var st2 = g.Save();
                        g.SetClip(cp, CombineMode.Intersect);
                        g.FillRectangle(grad, c.X, c.Y, c.Width, c.Height / 2);
                        g.Restore(st2);
                    }
                    using (var border = new Pen(Color.FromArgb(70, 255, 255, 255), 1f)) g.DrawPath(border, cp);
                }
                Icons.Draw(g, PageGlyph, RectangleF.Inflate(c, -Theme.S(15), -Theme.S(15)), Color.White, 1.15f);
            }
        }

        // ======================= Hero (Optimizer) =======================

        // Cada linha sai da borda do portal, segue reta, sobe ou desce numa quebra e termina num nó.
        static readonly float[][] Lines = { // s, length, rise, run
            new float[] { -26f, 30f, -16f, 90f }, new float[] { -9f, 50f, 0f, 150f },
            new float[] { 9f, 22f, 14f, 120f },   new float[] { 26f, 40f, 12f, 70f },
        };

        struct HeroGeo
        {
            public float Ex, Ey, TileS;
            public bool Badge;
        }
        /// <summary>
        /// Computes the hero layout. Ex starts at 56% of the width. When the card shows, Ex is
        /// capped at Width − S(270) − S(230) to keep clear of it, and it is never below S(560).
        /// With Width 1200: 672 → min(672, 700) = 672. With Width 1000: 560 → min(560, 500) = 500,
        /// raised back to 560 by the floor.
        /// </summary>
        HeroGeo Geo()
        {
            var g = new HeroGeo { Badge = BadgeTitle != null && Width > Theme.S(900), TileS = Theme.S(80), Ey = Height / 2f + Theme.S(2) };
            g.Ex = Width * 0.56f;
            if (g.Badge) g.Ex = Math.Min(g.Ex, Width - Theme.S(270) - Theme.S(230));
            g.Ex = Math.Max(g.Ex, Theme.S(560));
            return g;
        }

        void PaintHero(Graphics g)
        {
            var geo = Geo();
            // a is the eased entrance, used as an alpha factor everywhere below. full selects
            // whether particles, pulses and bobbing run.
            float a = Anim.EaseOutCubic(_appear);
            bool full = Anim.Mode == AnimMode.Full;

            // During the entrance everything is painted directly each frame with the changing
            // alpha. The layered static pass is used only once the entrance is essentially done.
            if (_appear < 0.999f)
            {
                HeroStatic(g, a, geo);
                HeroDynamic(g, a, geo, full);
                return;
            }
            // The key holds the texts and the badge colour, so editing any of them yields a
            // different key. The static part is always rendered at full alpha here.
            _layer.Draw(g, Width, Height, Title + "|" + Subtitle + "|" + BadgeTitle + "|" + BadgeText + "|" + BadgeColor.ToArgb(), lg => HeroStatic(lg, 1f, geo));
            HeroDynamic(g, 1f, geo, full);
        }

        /// <summary>
        /// Inset 16 on both sides and 12 at the top, so its bottom lies 4 above the control's
        /// bottom.
        /// </summary>
        RectangleF HeroFrame => new RectangleF(Theme.S(16), Theme.S(12), Width - Theme.S(32), Height - Theme.S(16));

        const string ChipText = "Backup automático ativo";

        /// <summary>
        /// Paints whatever does not depend on _time: the light-theme frame and emblem bar, the
        /// glows behind the tile, both sets of circuit lines, the texts, the status chip and the
        /// optional card. a scales every alpha and the text slide.
        /// </summary>
        void HeroStatic(Graphics g, float a, HeroGeo geo)
        {
            // The left text margin is wider in the light theme to clear the frame and its emblem
            // bar.
            int pad = Theme.S(Theme.Lum ? 40 : 30);
            // Only the light theme has the framed plate. The dark hero is drawn straight onto the
            // control background.
            if (Theme.Lum)
            {
                var frame = HeroFrame;
                Theme.HudFrame(g, frame, Theme.S(18), Theme.Accent, 0f, true);

                // Brilho no topo da placa, recortado pela moldura.
                var gs = g.Save();
                using (var inner = Theme.Round(RectangleF.Inflate(frame, -1, -1), Theme.S(18))) g.SetClip(inner, CombineMode.Intersect);
                Theme.Glow(g, new PointF(frame.X + frame.Width * 0.72f, frame.Y), Theme.S(320), Theme.Accent, (int)(80 * a));
                g.Restore(gs);

                // Barra de emblema do produto (amarelo do logo).
                var bar = new RectangleF(frame.X - Theme.Sf(0.5f), frame.Y + Theme.S(20), Theme.Sf(4), frame.Height - Theme.S(40));
                // The emblem bar is 4 wide, straddles the frame's left edge by half a unit and is
                // inset 20 at top and bottom.
                Theme.Glow(g, new PointF(bar.X, bar.Y + bar.Height / 2), Theme.S(26), Theme.Gold, (int)(90 * a));
                Theme.FillRoundGradient(g, bar, Theme.Sf(2), Theme.Mix(Theme.Gold, Color.White, 0.3), Theme.Mix(Theme.Gold, Theme.Hex("#FF9A10"), 0.5), 90f);
            }

            // Foco radial atrás do portal.
            Theme.Glow(g, new PointF(geo.Ex, geo.Ey), Theme.S(170), Theme.Accent, (int)(75 * a));
            // Two stacked glows, centred on the tile position that HeroDynamic also uses, form the
            // spotlight behind it.
            Theme.Glow(g, new PointF(geo.Ex, geo.Ey), Theme.S(90), Theme.Accent2, (int)(35 * a));

            // Os traçados dos dois lados do portal e seus nós.
            CircuitLines(g, geo, a, 1);
            // dir 1 draws the lines to the right of the tile, and −1 mirrors them to the left.
            CircuitLines(g, geo, a, -1);

            // Textos: o título usa um corpo maior que o das outras páginas.
            int lift = (int)((1 - a) * Theme.S(20));
            // Text may extend up to 200 left of the tile centre, with 200 as the minimum width.
            // With Ex 672 and pad 30 that gives 442.
            int fw = Math.Max(Theme.S(200), (int)(geo.Ex - Theme.S(200) - pad));
            Theme.Text(g, Title, Theme.Hello, Theme.A(Theme.Fore, (int)(255 * a)),
                new Rectangle(pad - lift, Theme.S(26), fw, Theme.S(44)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, Subtitle, Theme.Body, Theme.A(Theme.Dim, (int)(255 * a)),
                new Rectangle(pad + Theme.S(2) - lift, Theme.S(70), fw, Theme.S(22)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            // Chip de status: pontinho pulsante + texto.
            var chip = ChipRect(lift);
            Theme.FillRound(g, Theme.A(Theme.Good, (int)(28 * a)), chip, chip.Height / 2);
            Theme.DrawRound(g, Theme.A(Theme.Good, (int)(80 * a)), chip, chip.Height / 2, 1f);
            // This dot position matches the glow that HeroDynamic draws at chip.X + 13, because
            // both derive the chip from ChipRect with the same slide offset.
            var dot = new PointF(chip.X + Theme.S(13), chip.Y + chip.Height / 2);
            using (var b = new SolidBrush(Theme.A(Theme.Good, (int)(255 * a)))) g.FillEllipse(b, dot.X - Theme.S(3), dot.Y - Theme.S(3), Theme.S(6), Theme.S(6));
            Theme.Text(g, ChipText, Theme.SmallBold, Theme.A(Theme.Good, (int)(255 * a)),
                new Rectangle((int)chip.X + Theme.S(24), (int)chip.Y, (int)chip.Width, (int)chip.Height), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            // Cartão flutuante de status à direita.
            if (geo.Badge)
            {
                // The card is 240×68 and vertically centred, with its right margin matching pad.
                var b = new RectangleF(Width - Theme.S(Theme.Lum ? 40 : 28) - Theme.S(240), Height / 2f - Theme.S(34), Theme.S(240), Theme.S(68));
                Theme.Glow(g, new PointF(b.Right - Theme.S(40), b.Y + b.Height / 2), Theme.S(70), BadgeColor, (int)(55 * a));
                using (var path = Theme.Round(b, Theme.S(14)))
                {
                    using (var bg = new LinearGradientBrush(RectangleF.Inflate(b, 1, 1), Theme.A(Theme.Mix(Theme.Card2, BadgeColor, 0.18), (int)(240 * a)), Theme.A(Theme.Card, (int)(240 * a)), 0f))
                        g.FillPath(bg, path);
                    using (var border = new Pen(Theme.A(BadgeColor, (int)(150 * a)), 1.3f)) g.DrawPath(border, path);
                }
                var iconSq = new RectangleF(b.Right - Theme.S(52), b.Y + Theme.S(16), Theme.S(36), Theme.S(36));
                Color badge = Theme.A(BadgeColor, (int)(255 * a));
                using (var ring = new Pen(badge, Theme.Sf(2))) g.DrawEllipse(ring, iconSq);
                // The icon is "check" only when BadgeColor equals Theme.Good. Any other colour
                // gets "warning".
                Icons.Draw(g, BadgeColor == Theme.Good ? "check" : "warning", RectangleF.Inflate(iconSq, -iconSq.Width * 0.24f, -iconSq.Height * 0.24f), badge, 1f);
                // The title is upper-cased with the invariant culture and ends in an ellipsis. The
                // body text wraps inside a 160×32 box.
                Theme.Text(g, BadgeTitle.ToUpperInvariant(), Theme.Tiny, badge, new Rectangle((int)b.X + Theme.S(16), (int)b.Y + Theme.S(13), Theme.S(160), Theme.S(18)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                Theme.Text(g, BadgeText, Theme.Small, Theme.A(Theme.Fore, (int)(255 * a)), new Rectangle((int)b.X + Theme.S(16), (int)b.Y + Theme.S(31), Theme.S(160), Theme.S(32)), TextFormatFlags.WordBreak);
            }
        }

        /// <summary>
        /// The width is the measured text plus 44: 24 before the text for the dot and 20 after it.
        /// off slides the chip left during the entrance, and x sits 2 past pad in each theme.
        /// </summary>
        RectangleF ChipRect(int off)
        {
            int cw = Theme.Measure(ChipText, Theme.SmallBold, int.MaxValue).Width + Theme.S(44);
            return new RectangleF(Theme.S(Theme.Lum ? 42 : 32) - off, Theme.S(98), cw, Theme.S(24));
        }

        // Movimento: no modo completo, partículas subindo e pulsos correndo pelos traçados; sempre,
        // o portal com leve oscilação e o pulso do chip de status.
        void HeroDynamic(Graphics g, float a, HeroGeo geo, bool full)
        {
            // All motion below is a function of t alone, so it stops when _time stops advancing.
            float t = _time;
            if (full)
            {
                for (int i = 0; i < _particles.Length; i++)
                {
                    var p = _particles[i];
                    // Particles move upward. C# % keeps the sign of the dividend, so negative
                    // results are shifted back into [0, 1). For example, p.Y 0.1, t 5 and speed
                    // 0.04 give −0.1, which becomes 0.9.
                    float py = (p.Y - t * _pSpeed[i]) % 1f; if (py < 0) py += 1f;
                    var pt = new PointF(geo.Ex - Theme.S(330) + p.X * Theme.S(660), py * Height);
                    // The 1.7 phase step per index keeps the particles from pulsing together.
                    // Every third particle uses Accent2 instead of Ice.
                    float pulse = 0.5f + 0.5f * (float)Math.Sin(t * 2 + i * 1.7);
                    Theme.Glow(g, pt, Theme.S(4), i % 3 == 0 ? Theme.Accent2 : Theme.Ice, (int)((40 + 80 * pulse) * a));
                }
                CircuitPulses(g, geo, t, a, 1);
                CircuitPulses(g, geo, t, a, -1);
            }

            // Portal com leve oscilação e brilho pulsante.
            float bob = full ? (float)Math.Sin(t * 1.3) * Theme.Sf(3) : 0;
            float pulse2 = full ? (float)(0.5 + 0.5 * Math.Sin(t * 1.1 * Math.PI)) : 0.6f;
            Theme.Glow(g, new PointF(geo.Ex, geo.Ey + bob), geo.TileS * 0.95f, Theme.Accent2, (int)((70 + 50 * pulse2) * a));
            // The cached bitmap is drawn only at full alpha. During the entrance the tile is
            // painted directly so that a can fade it. The bitmap includes padding and is centred
            // on the same point, so both paths line up.
            var bmp = TileBitmap((int)geo.TileS);
            if (a >= 0.999f)
                g.DrawImage(bmp, geo.Ex - bmp.Width / 2f, geo.Ey - bmp.Height / 2f + bob, bmp.Width, bmp.Height);
            else
                DrawTile(g, new RectangleF(geo.Ex - geo.TileS / 2, geo.Ey - geo.TileS / 2 + bob, geo.TileS, geo.TileS), a);

            // Pulso do status do chip do hero.
            var chip = ChipRect((int)((1f - a) * Theme.S(20)));
            float pulse3 = full ? (float)(0.5 + 0.5 * Math.Sin(t * 1.8 * Math.PI)) : 0.6f;
            Theme.Glow(g, new PointF(chip.X + Theme.S(13), chip.Y + chip.Height / 2), Theme.S(8), Theme.Good, (int)(160 * pulse3 * a));
        }

        // O portal parado fica em cache num bitmap com canal alfa; só a entrada animada o desenha direto.
        Bitmap TileBitmap(int tileS)
        {
            // The cached bitmap is reused while the tile size and Themes.Version are unchanged.
            // Otherwise the old one is disposed before it is replaced.
            if (_tileBmp != null && _tileKey == tileS && _tileVer == Themes.Version) return _tileBmp;
            _tileBmp?.Dispose();
            // The 3-unit margin leaves room for the border stroke, which is centred on the tile's
            // edge and so extends past it.
            int pad = Theme.S(3);
            _tileBmp = new Bitmap(tileS + pad * 2, tileS + pad * 2, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var tg = Graphics.FromImage(_tileBmp))
            {
                Theme.Smooth(tg);
                DrawTile(tg, new RectangleF(pad, pad, tileS, tileS), 1f);
            }
            // The key is recorded after drawing succeeds, so the next call can return the cache.
            _tileKey = tileS; _tileVer = Themes.Version;
            return _tileBmp;
        }

        /// <summary>
        /// In the light theme with a mark available, only the logo is drawn: as tall as the tile
        /// and horizontally centred. Otherwise, including the light theme with no mark, it draws
        /// the rounded gradient tile with a sheen and a gradient border, and centres a mark 44% of
        /// the tile width when there is one.
        /// </summary>
        static void DrawTile(Graphics g, RectangleF tile, float a)
        {
            // Tema claro: só o logo, na altura da placa.
            if (Theme.Lum && Assets.Mark != null)
            {
                Assets.Draw(g, Assets.Mark, (int)tile.Height, tile.X + (tile.Width - Assets.WidthFor(Assets.Mark, (int)tile.Height)) / 2f,
                    tile.Y, a);
                return;
            }
            using (var path = Theme.Round(tile, Theme.S(22)))
            {
                using (var bg = new LinearGradientBrush(RectangleF.Inflate(tile, 1, 1), Themes.T("#143A85"), Themes.T("#07142F"), 60f))
                    g.FillPath(bg, path);
                using (var grad = new LinearGradientBrush(new RectangleF(tile.X, tile.Y - 1, tile.Width, tile.Height / 2 + 2),
                    Color.FromArgb(45, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical))
                {
                    var st = g.Save();
                    g.SetClip(path, CombineMode.Intersect);
                    g.FillRectangle(grad, tile.X, tile.Y, tile.Width, tile.Height / 2);
                    g.Restore(st);
                }
                using (var border = new LinearGradientBrush(RectangleF.Inflate(tile, 1, 1), Theme.Accent2, Theme.Accent, 45))
                using (var pen = new Pen(border, Theme.Sf(2))) g.DrawPath(pen, path);
            }
            if (Assets.Mark != null)
            {
                // mw is the requested size and mw2 the width WidthFor returns for it. mw2 centres
                // horizontally, and mw is used for the vertical centring.
                int mw = (int)(tile.Width * 0.44f), mw2 = Assets.WidthFor(Assets.Mark, mw);
                Assets.Draw(g, Assets.Mark, mw, tile.X + (tile.Width - mw2) / 2, tile.Y + (tile.Height - mw) / 2, a);
            }
        }

        // ---------------- Linhas de circuito (centralizadas no portal) ----------------

        // Em escala Sf, a partir da borda do portal. O último ponto é o nó onde a linha termina.
        static PointF[] LinePoints(HeroGeo geo, int i, int dir)
        {
            float s = Theme.Sf(1);
            float port = geo.Ex + dir * (geo.TileS / 2 + Theme.S(6));
            var l = Lines[i];
            var p0 = new PointF(port, geo.Ey + l[0] * s);
            var p1 = new PointF(p0.X + dir * l[1] * s, p0.Y);
            // The bend moves |rise| sideways for rise vertically, making a 45° step. A rise of 0
            // yields a zero-length segment.
            var p2 = new PointF(p1.X + dir * Math.Abs(l[2]) * s, p1.Y + l[2] * s);
            var p3 = new PointF(p2.X + dir * l[3] * s, p2.Y);
            return new[] { p0, p1, p2, p3 };
        }

        /// <summary>
        /// Each line is drawn faintly, with a brighter ring and a glow at its end node. Nothing
        /// here depends on time, so the result can sit in the static layer.
        /// </summary>
        static void CircuitLines(Graphics g, HeroGeo geo, float a, int dir)
        {
            for (int i = 0; i < Lines.Length; i++)
            {
                var pts = LinePoints(geo, i, dir);
                var end = pts[3];
                using (var line = new Pen(Theme.A(Theme.Accent2, (int)(85 * a)), Theme.Sf(1.5f)))
                {
                    line.LineJoin = LineJoin.Round;
                    g.DrawLines(line, pts);
                }
                using (var node = new Pen(Theme.A(Theme.Accent2, (int)(210 * a)), Theme.Sf(1.6f)))
                    g.DrawEllipse(node, end.X - Theme.S(4), end.Y - Theme.S(4), Theme.S(8), Theme.S(8));
                Theme.Glow(g, end, Theme.S(9), Theme.Accent2, (int)(70 * a));
            }
        }

        /// <summary>
        /// Runs one bright dot along each line. Its glow peaks mid-line and falls to zero at both
        /// ends through sin(u·π).
        /// </summary>
        static void CircuitPulses(Graphics g, HeroGeo geo, float t, float a, int dir)
        {
            for (int i = 0; i < Lines.Length; i++)
            {
                var pts = LinePoints(geo, i, dir);
                float u = (t * 0.4f + i * 0.23f + (dir < 0 ? 0.5f : 0)) % 1f;
                var p = AlongPolyline(pts, u);
                Theme.Glow(g, p, Theme.S(10), Theme.Accent2, (int)(210 * Math.Sin(u * Math.PI) * a));
                using (var bright = new SolidBrush(Theme.A(Color.White, (int)(255 * a))))
                    g.FillEllipse(bright, p.X - Theme.S(2), p.Y - Theme.S(2), Theme.S(4), Theme.S(4));
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Both the layer and the cached tile bitmap hold drawing resources owned by this
            // control, so they are released here.
            if (disposing) { _layer.Dispose(); _tileBmp?.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Maps t in 0..1 to the point at that fraction of the polyline's total length. With
        /// segment lengths 30, 22.63 and 90 and t = 0.5: the target is 71.31, leaving 18.68 after
        /// the first two segments, so u is about 0.21 along the third.
        /// </summary>
        static PointF AlongPolyline(PointF[] pts, float t)
        {
            float total = 0;
            for (int i = 1; i < pts.Length; i++) total += Dist(pts[i - 1], pts[i]);
            float remaining = total * t;
            for (int i = 1; i < pts.Length; i++)
            {
                float seg = Dist(pts[i - 1], pts[i]);
                if (remaining <= seg)
                {
                    // A near-zero segment, such as a line with no rise, would divide by almost
                    // nothing, so it returns its start point.
                    float u = seg < 0.01f ? 0 : remaining / seg;
                    return new PointF(pts[i - 1].X + (pts[i].X - pts[i - 1].X) * u, pts[i - 1].Y + (pts[i].Y - pts[i - 1].Y) * u);
                }
                remaining -= seg;
            }
            // Reached only when rounding leaves remaining just above the last segment's length.
            // The end node is returned.
            return pts[pts.Length - 1];
        }
        static float Dist(PointF a, PointF b) => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    }
}
