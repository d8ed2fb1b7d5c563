/*
 * Draws a dashboard score gauge and the custom controls around it with GDI+. CockpitPanel turns a
 * score into a needle angle, moves the needle along a timed sweep, settle and wiggle curve, and
 * reads the arc fill and digits back from that angle. Two side rings show live load values.
 * GoldButton, SwitchTile and CockpitPanel all derive from NControl, whose Step method blends hover
 * and press state and then calls each subclass's StepMore to advance its own clocks. Kick passes
 * the control to Anim.Request, and animation continues while Step reports true. Opaque NControls
 * inside a backdrop surface, such as BufferedPanel, paint the shared Backdrop instead of a flat
 * color.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Cylelix.UI
{
    /// <summary>
    /// Hero score gauge styled as a reactor ring. It has a dark radial backdrop,
    /// a glowing cyan->gold sweep arc over a faint track, and a fine tick bezel
    /// with tick labels. An animated needle with a golden hub sweeps up from 0
    /// to the score on load. Two side "power" rings (hardware / storage) carry
    /// usage bars. Score digits use Archivo via BrandFonts.
    /// </summary>
    public class CockpitPanel : NControl, IAutoHeight
    {
        /// <summary>
        /// Shared by every instance and never disposed here. BigFont draws the central score and
        /// MidFont draws the side-ring percentages.
        /// </summary>
        static readonly Font BigFont = BrandFonts.Get(BrandFonts.Archivo, 52f, FontStyle.Regular);
        static readonly Font MidFont = BrandFonts.Get(BrandFonts.Archivo, 22f, FontStyle.Regular);
        public readonly GoldButton Go = new GoldButton("OTIMIZAR AGORA");
        /// <summary>
        /// _score stays -1 until the first SetScore. While it is negative, paint shows a dash,
        /// hides the needle and skips the closing status line. _pending drives the gold pulse
        /// around Go.
        /// </summary>
        int _score = -1, _applied, _total, _pending;
        /// <summary>
        /// _needleTime starts past 3.2, the end of the needle timeline, so nothing animates before the first
        /// score.
        /// </summary>
        float _shown, _needleTime = 10f, _from = -120f, _pulse;
        /// <summary>
        /// Side-ring loads in percent. SideGauge clamps them to 0..100 for the arc but prints the
        /// rounded raw value.
        /// </summary>
        float _left, _right;
        string _leftTitle = "PLACA DE VÍDEO", _leftSub = "";
        string _rightTitle = "MEMÓRIA", _rightSub = "";
        /// <summary>
        /// SideGauge reads indexes 0 and 1 of both the title and value arrays, so arrays passed to
        /// SetLive need at least two entries.
        /// </summary>
        string[] _chipsL = { "—", "—" }, _chipsR = { "—", "—" };
        string[] _chipsLT = { "PROCESSADOR", "DISCO" }, _chipsRT = { "EM USO", "LIVRE" };

        public CockpitPanel()
        {
            Controls.Add(Go);
        }

        /// <summary>
        /// The height is fixed whatever the width, and the scaled offsets in OnLayout and OnPaint
        /// assume it.
        /// </summary>
        public int HeightFor(int width) => Theme.S(440);

        // Needle angle for a score: -120 deg = 0, +120 deg = 100 (a 240 deg sweep
        // starting at the lower-left).
        static float AngleFor(float v) => -120f + 240f * Math.Max(0f, Math.Min(100f, v)) / 100f;

        /// <summary>
        /// Counts are always stored, but the needle restarts only when the score value changes. The
        /// first score starts at t=0 and sweeps from -120 up to the maximum. Later scores start at
        /// t=1, the settle phase, which begins at +120 and eases down to the new target.
        /// </summary>
        public void SetScore(int score, int applied, int total, int pending)
        {
            bool first = _score < 0;
            _applied = applied; _total = total; _pending = pending;
            // An unchanged score only repaints, so the subtitle and pending line update without
            // replaying the needle.
            if (score == _score) { Invalidate(); return; }
            _from = first ? -120f : CurrentAngle();
            _score = score;
            _needleTime = first ? 0f : 1f;
            // Kick requests animation steps so StepMore advances _needleTime.
            Kick(); Invalidate();
        }

        /// <summary>Flick the needle off its rest so the gauge reads as live data.</summary>
        public void Sweep()
        {
            // Nothing happens before the first score or with animation off, so the needle stays at
            // rest.
            if (_score < 0 || Anim.Mode == AnimMode.Off) return;
            _from = -120f;
            _needleTime = 0f;
            Kick();
        }

        /// <summary>Live hardware/storage load shown in the side power rings.</summary>
        public void SetLive(float left, string leftTitle, string leftSub, string[] chipsL,
                            float right, string rightTitle, string rightSub, string[] chipsR)
        {
            _left = left; _leftTitle = leftTitle; _leftSub = leftSub; _chipsL = chipsL;
            _right = right; _rightTitle = rightTitle; _rightSub = rightSub; _chipsR = chipsR;
            Invalidate();
        }

        /// <summary>
        /// Cubic ease-out with its input clamped to 0..1, so motion is fast at first and slow at
        /// the end. For x = 0.5 it returns 1 - 0.5^3 = 0.875.
        /// </summary>
        float Ease(float x) => 1f - (float)Math.Pow(1f - Math.Max(0f, Math.Min(1f, x)), 3);

        // Overshoot-then-settle -> damped wiggle -> rest at the score.
        float CurrentAngle()
        {
            // The target uses 0 for a negative score. In seconds of _needleTime, 0..1 sweeps from
            // _from to +120, 1..1.6 eases back to the target, 1.6..3.2 wiggles, and after that the
            // angle is exactly the target.
            float target = AngleFor(Math.Max(0, _score));
            float t = _needleTime;
            if (t < 1.0f) return _from + (120f - _from) * Ease(t / 1.0f);            // sweep to max
            // For a score of 50 the target is 0 degrees. At t = 1.3 the eased fraction is
            // Ease(0.5) = 0.875, so the needle is at 120 - 120 * 0.875 = 15 degrees.
            if (t < 1.6f) return 120f - (120f - target) * Ease((t - 1.0f) / 0.6f);   // settle
            // A 1.6 degree sine at 9 rad/s, damped by exp(-3t). Because sin(0) = 0, it picks up
            // from the end of the settle phase without a jump.
            if (t < 3.2f) return target + (float)(Math.Sin((t - 1.6f) * 9.0) * 1.6 * Math.Exp(-(t - 1.6f) * 3.0));
            return target;
        }

        protected override bool StepMore(float dt)
        {
            // 3.2 s ends the timeline. After that the clock stops growing and CurrentAngle returns
            // the exact target.
            bool animating = _needleTime < 3.2f;
            if (animating) _needleTime += dt;
            // _pulse advances only with pending adjustments in Full mode. It feeds the breathing
            // glow in OnPaint.
            if (_pending > 0 && Anim.Mode == AnimMode.Full) _pulse += dt;
            // Frames keep coming while the needle moves, or in Full mode while adjustments are
            // pending and the panel is visible.
            return animating || (_pending > 0 && Anim.Mode == AnimMode.Full && Visible);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            if (Go == null) { base.OnLayout(e); return; }
            // Go is centred horizontally with its top 98 scaled units above the bottom edge. The
            // pending glow and status line are placed from Go's bounds, so they follow it.
            int w = Theme.S(260), h = Theme.S(48);
            Go.SetBounds((Width - w) / 2, Height - Theme.S(98), w, h);
            base.OnLayout(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);

            // Console panel backdrop with cut corners + cyan edge lines.
            Theme.HudFrame(g, new RectangleF(0, 0, Width - 1, Height - 1),
                Theme.S(18), Theme.Accent, 0f, true);

            // The centre sits at a fixed scaled y, and the radius is capped at 20% of the width so
            // the main ring shrinks on narrow panels and leaves room for the side rings.
            float cx = Width / 2f;
            float cy = Theme.S(218);
            float r = Math.Min(Theme.S(178), Width * 0.20f);
            float ang = CurrentAngle();
            // v comes back from the drawn angle, not from _score, so the arc and digits follow the
            // needle through its overshoot and wiggle. An angle of 0 gives (0 + 120) / 240 * 100 =
            // 50.
            float v = _score < 0 ? 0f : (ang + 120f) / 240f * 100f;

            // Radial glow behind the gauge.
            Theme.Glow(g, new PointF(cx, cy), r * 1.5f, Theme.Accent, 70);

            // GDI+ arc angles run clockwise from the positive x axis. Start 150 with sweep 240
            // goes from lower-left over the top to 30 at lower-right, which matches the needle
            // range -120..+120 measured from straight up.
            RectangleF arc = new RectangleF(cx - r, cy - r, r * 2f, r * 2f);

            // Faint track.
            using (var track = new Pen(Color.FromArgb(36, 80, 140, 255), Theme.Sf(16f)))
            { track.StartCap = LineCap.Round; track.EndCap = LineCap.Round; g.DrawArc(track, arc, 150f, 240f); }

            // Sweep arc cyan -> gold with a wider soft glow underneath.
            float span = Math.Max(0.5f, 240f * Math.Max(0f, Math.Min(100f, v)) / 100f);
            // A horizontal gradient a little wider than the arc: Accent at the left, Cyan at 72%,
            // and Gold at the right where high scores land. The 0.5 degree minimum span keeps a
            // short arc visible at a score of 0.
            using (var br = new LinearGradientBrush(RectangleF.Inflate(arc, Theme.S(10), Theme.S(10)),
                                                   Theme.Accent, Theme.Gold, 0f))
            {
                br.InterpolationColors = new ColorBlend
                {
                    Colors = new[] { Theme.Accent, Theme.Cyan, Theme.Gold },
                    Positions = new[] { 0f, 0.72f, 1f }
                };
                // The translucent wide pen goes down first, so it shows as a soft halo under the
                // 16-wide main stroke.
                using (var glow = new Pen(Color.FromArgb(50, Theme.Cyan), Theme.Sf(30f)))
                { glow.StartCap = LineCap.Round; glow.EndCap = LineCap.Round; g.DrawArc(glow, arc, 150f, span); }
                using (var pen = new Pen(br, Theme.Sf(16f)))
                { pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round; g.DrawArc(pen, arc, 150f, span); }
            }

            // Fine tick bezel + labels.
            RectangleF band = RectangleF.Inflate(arc, Theme.S(18), Theme.S(18));
            using (var bez = new Pen(Theme.Gold, Theme.Sf(3.5f)))
                g.DrawArc(bez, band, 366f, 24f); // gold bezel tail at max
            // 21 ticks, one every 5 points. Each fifth tick (0, 25, 50, 75, 100) is major: longer,
            // brighter and labelled.
            for (int i = 0; i <= 20; i++)
            {
                // Subtracting 90 converts the up-based needle angle into the cos/sin frame, where
                // 0 points right. A score of 0 gives -120 - 90 = -210, the same direction as 150,
                // the start of the track.
                double a = (AngleFor(i * 5) - 90.0) * Math.PI / 180.0;
                bool major = i % 5 == 0;
                // Ticks sit inside the ring and end at r-22. Majors start at r-34 and minors at
                // r-28, in scaled units.
                float r1 = r - Theme.S(major ? 34 : 28), r2 = r - Theme.S(22);
                using (var p = new Pen(Color.FromArgb(major ? 170 : 70, 156, 200, 255),
                                       Theme.Sf(major ? 2.4f : 1.3f)))
                    g.DrawLine(p, cx + (float)Math.Cos(a) * r1, cy + (float)Math.Sin(a) * r1,
                                  cx + (float)Math.Cos(a) * r2, cy + (float)Math.Sin(a) * r2);
                if (major)
                {
                    // Labels go further in, at r-54, centred in a 40x18 box around that point.
                    float rl = r - Theme.S(54);
                    var lp = new PointF(cx + (float)Math.Cos(a) * rl, cy + (float)Math.Sin(a) * rl);
                    Theme.Text(g, (i * 5).ToString(), Theme.Small, Theme.Faint,
                        new Rectangle((int)lp.X - Theme.S(20), (int)lp.Y - Theme.S(9), Theme.S(40), Theme.S(18)),
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }

            _shown = v;

            // Big score readout.
            string val = _score < 0 ? "—" : (_needleTime < 1.6f ? Math.Round(v) : _score).ToString("0");
            Theme.Text(g, "DESEMPENHO DO PC", Theme.Tiny, Theme.Accent2,
                new Rectangle((int)(cx - r), (int)(cy - r * 0.44f), (int)(r * 2f), Theme.S(16)), TextFormatFlags.HorizontalCenter);
            // val shows the rounded v during the sweep and settle, then the exact score from 1.6 s
            // on, so the wiggle never flickers the digits.
            Theme.Text(g, val, BigFont, Color.White,
                new Rectangle((int)(cx - r), (int)(cy + r * 0.10f), (int)(r * 2f), Theme.S(90)), TextFormatFlags.HorizontalCenter);
            // Until a total is known, a checking message replaces the "applied of total" count.
            string sub = _total > 0 ? string.Format("{0} de {1} ajustes ativos", _applied, _total) : "Conferindo os ajustes...";
            Theme.Text(g, sub, Theme.Small, Theme.Dim,
                new Rectangle((int)(cx - r), (int)(cy + r * 0.10f) + Theme.S(88), (int)(r * 2f), Theme.S(18)), TextFormatFlags.HorizontalCenter);

            // Needle toward the current sweep angle.
            if (_score >= 0)
            {
                // The needle is drawn in a frame translated to the centre and rotated by ang. Its
                // tip at (0, -l) points straight up, matching AngleFor's up-based convention.
                var st = g.Save();
                g.TranslateTransform(cx, cy);
                g.RotateTransform(ang);
                float l = r - Theme.S(30);
                // A kite shape: tip l units up, 6 units wide each side at the hub, and a 16-unit
                // tail below the centre.
                var arrow = new[] {
                    new PointF(0, -l), new PointF(Theme.Sf(6), 0),
                    new PointF(0, Theme.Sf(16)), new PointF(-Theme.Sf(6), 0)
                };
                // A wide translucent gold outline drawn before the fill acts as a halo around the
                // needle.
                using (var gold = new Pen(Color.FromArgb(80, Theme.Gold), Theme.Sf(8f)))
                { gold.LineJoin = LineJoin.Round; g.DrawPolygon(gold, arrow); }
                using (var nb = new LinearGradientBrush(
                    new RectangleF(-Theme.S(6), -l, Theme.S(12), l + Theme.S(16)),
                    Theme.Hex("#FFE07A"), Theme.Hex("#FF9A10"), 90f))
                    g.FillPolygon(nb, arrow);
                // The transform is restored before the hub, so the hub is drawn unrotated in panel
                // coordinates.
                g.Restore(st);

                // Golden hub with a deep recess.
                var hub = new RectangleF(cx - Theme.S(16), cy - Theme.S(16), Theme.S(32), Theme.S(32));
                // Three layers: a dark disc, a gold rim, and a gold core inset 10 units on each
                // side.
                using (var deep = new SolidBrush(Theme.Hex("#061230"))) g.FillEllipse(deep, hub);
                using (var rim = new Pen(Theme.Gold, Theme.Sf(2.6f))) g.DrawEllipse(rim, hub);
                using (var core = new SolidBrush(Theme.Gold))
                    g.FillEllipse(core, RectangleF.Inflate(hub, -Theme.S(10), -Theme.S(10)));
            }

            // Side power rings.
            float sr = Math.Min(Theme.S(104), Width * 0.10f);
            // Each side-ring centre stays at least its radius plus 40 scaled units from the panel
            // edge. Otherwise it sits at 14% or 86% of the width, so the rings stay inside on
            // narrow panels.
            SideGauge(g, new PointF(Math.Max(sr + Theme.S(40), Width * 0.14f), Theme.S(170)), sr,
                _left, _leftTitle, _leftSub, Theme.Cyan, _chipsLT, _chipsL);
            SideGauge(g, new PointF(Math.Min(Width - sr - Theme.S(40), Width * 0.86f), Theme.S(170)), sr,
                _right, _rightTitle, _rightSub, Theme.Gold, _chipsRT, _chipsR);

            // Pending ajustes wait for the user's click - a golden breath around the CTA.
            if (_pending > 0)
            {
                // breath swings from 0 to 1 with sin(_pulse * 5), a period of 2π/5 ≈ 1.26 s, and
                // holds at 0.6 outside Full mode. The glow radius runs 0.55..0.70 of the button
                // width and its alpha 70..140.
                float breath = Anim.Mode == AnimMode.Full
                    ? 0.5f + 0.5f * (float)Math.Sin(_pulse * 5f) : 0.6f;
                Theme.Glow(g, new PointF(Go.Left + Go.Width / 2f, Go.Top + Go.Height / 2f),
                    Go.Width * (0.55f + 0.15f * breath), Theme.Gold, (int)(70 + 70 * breath));
                // The suffix adds "s" to the noun for any count other than one.
                Theme.Text(g, string.Format("{0} ajuste{1} esperando · clique para chegar a 100",
                        _pending, _pending == 1 ? "" : "s"), Theme.Small, Theme.Gold,
                    new Rectangle(0, Go.Bottom + Theme.S(10), Width, Theme.S(18)),
                    TextFormatFlags.HorizontalCenter);
            }
            else if (_score >= 0)
            {
                // The all-done line appears only after a score exists and nothing is pending.
                Theme.Text(g, "Tudo otimizado. O ponteiro está no máximo que o seu PC permite.",
                    Theme.Small, Theme.Good,
                    new Rectangle(0, Go.Bottom + Theme.S(10), Width, Theme.S(18)),
                    TextFormatFlags.HorizontalCenter);
            }
        }

        /// <summary>
        /// Draws one side ring: track, glow and gradient arc, title, percentage and subtitle, and
        /// two label/value rows under the ring.
        /// </summary>
        void SideGauge(Graphics g, PointF c, float r, float v, string title, string sub,
                       Color col, string[] chipT, string[] chip)
        {
            // The arc starts at 135 (lower-left) and sweeps 270 degrees over the top to 405, the
            // same as 45 (lower-right).
            var arc = new RectangleF(c.X - r, c.Y - r, r * 2f, r * 2f);
            // 270 deg sweep over the top.
            using (var track = new Pen(Color.FromArgb(36, 80, 140, 255), Theme.Sf(10f)))
            { track.StartCap = LineCap.Round; track.EndCap = LineCap.Round; g.DrawArc(track, arc, 135f, 270f); }
            // The span scales v into 270 degrees, so v = 50 gives 135 degrees. The 0.5 minimum
            // keeps a visible cap at 0%.
            float span = Math.Max(0.5f, 270f * Math.Max(0f, Math.Min(100f, v)) / 100f);
            using (var glow = new Pen(Color.FromArgb(45, col), Theme.Sf(20f)))
            { glow.StartCap = LineCap.Round; glow.EndCap = LineCap.Round; g.DrawArc(glow, arc, 135f, span); }
            using (var br = new LinearGradientBrush(RectangleF.Inflate(arc, 2f, 2f),
                                                   Theme.Accent, col, 0f))
            using (var pen = new Pen(br, Theme.Sf(10f)))
            { pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round; g.DrawArc(pen, arc, 135f, span); }

            Theme.Text(g, title, Theme.Tiny, Theme.Accent2,
                new Rectangle((int)arc.X, (int)(c.Y - r * 0.42f), (int)arc.Width, Theme.S(16)), TextFormatFlags.HorizontalCenter);
            // Gold rings get their digits mixed 20% toward white from gold. Every other ring gets
            // white digits.
            Theme.Text(g, Math.Round(v).ToString() + "%", MidFont,
                col == Theme.Gold ? Theme.Mix(Theme.Gold, Color.White, 0.2) : Color.White,
                new Rectangle((int)arc.X, (int)(c.Y - r * 0.22f), (int)arc.Width, Theme.S(50)), TextFormatFlags.HorizontalCenter);
            Theme.Text(g, sub, Theme.Tiny, Theme.Dim,
                new Rectangle((int)arc.X - Theme.S(20), (int)(c.Y + r * 0.36f), (int)arc.Width + Theme.S(40), Theme.S(16)),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);

            // Two mini usage rows below the ring.
            float half = r - Theme.S(4);
            // The rows start 16 scaled units below the bottom of the ring.
            float gy = c.Y + r + Theme.S(16);
            for (int i = 0; i < 2; i++)
            {
                // Row 0 spans c.X-half-4 to c.X-4 and row 1 spans c.X+4 to c.X+half+4. The rows
                // have equal widths and an 8-unit gap centred under the ring.
                var rowR = new RectangleF(c.X - half - Theme.S(4) + i * (half + Theme.S(8)), gy, half, Theme.S(50));
                Theme.FillRound(g, Color.FromArgb(150, 4, 12, 34), rowR, Theme.S(10));
                Theme.DrawRound(g, Color.FromArgb(60, 80, 140, 255), rowR, Theme.S(10), 1f);
                // A faint small title at the top of each row and the bold value below it. Both are
                // cut with an ellipsis when too long.
                Theme.Text(g, chipT[i], Theme.Tiny, Theme.Faint,
                    new Rectangle((int)rowR.X + Theme.S(10), (int)rowR.Y + Theme.S(7), (int)rowR.Width - Theme.S(14), Theme.S(14)),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                Theme.Text(g, chip[i], Theme.SmallBold2, Theme.Fore,
                    new Rectangle((int)rowR.X + Theme.S(10), (int)rowR.Y + Theme.S(23), (int)rowR.Width - Theme.S(14), Theme.S(20)),
                    TextFormatFlags.EndEllipsis);
            }
        }
    }

    /// <summary>Single accent CTA: one solid gold pill with dark ink.</summary>
    public class GoldButton : NControl
    {
        public GoldButton(string text)
        {
            // The caption is stored in Text and drawn letter by letter in OnPaint.
            Text = text;
            Cursor = Cursors.Hand;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // With no parent there is nothing to show through, so the default background is used.
            if (Parent == null) { base.OnPaintBackground(e); return; }
            var st = e.Graphics.Save();
            // Shifting by the button's position lines up the parent's coordinates. Painting the
            // parent's background and its OnPaint into this area makes the corners outside the
            // pill show the panel, including any glow drawn around the button.
            e.Graphics.TranslateTransform(-Left, -Top);
            using (var pe = new PaintEventArgs(e.Graphics, new Rectangle(Left, Top, Width, Height)))
            {
                InvokePaintBackground(Parent, pe);
                InvokePaint(Parent, pe);
            }
            e.Graphics.Restore(st);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            // The pill is inset 1 unit and moves 1 unit down while pressed. A radius of half the
            // height gives fully round ends.
            var r = new RectangleF(1, 1 + (Down ? 1 : 0), Width - 2, Height - 3);
            using (var path = Theme.Round(r, r.Height / 2f))
            {
                // Hover lightens the top colour up to 15% toward white. A disabled button uses
                // fixed dull colours.
                Color top = Enabled ? Theme.Mix(Theme.Hex("#FFE07A"), Color.White, 0.15 * HoverT) : Theme.Hex("#6B6040");
                Color bot = Enabled ? Theme.Hex("#FFAE1E") : Theme.Hex("#4A4230");
                using (var b = new LinearGradientBrush(RectangleF.Inflate(r, 1, 1), top, bot, 90f))
                    g.FillPath(b, path);
                using (var p = new Pen(Color.FromArgb(90, 255, 255, 255), 1f))
                    g.DrawPath(p, path);
            }

            // Single ink-dark action text (manual letter-spacing).
            var sf = StringFormat.GenericTypographic;
            // Anti-aliased grid-fit hinting for the letter-by-letter text.
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            float spacing = Theme.Sf(3.2f);
            float w = 0;
            // The width is the sum of each glyph plus the spacing, minus the last spacing. For
            // example, three glyphs of 10 with spacing 3 give 10+3+10+3+10 = 36.
            foreach (char ch in Text) w += g.MeasureString(ch.ToString(), Theme.SmallBold2, 100, sf).Width + spacing;
            w -= spacing;
            // Centres the text block. Pressing moves it down 1 unit together with the pill.
            float x = (Width - w) / 2f, y = (Height - Theme.SmallBold2.Height) / 2f + (Down ? 1 : 0);
            using (var dark = new SolidBrush(Theme.Hex("#1A1200")))
                foreach (char ch in Text)
                {
                    g.DrawString(ch.ToString(), Theme.SmallBold2, dark, x, y, sf);
                    // Each glyph advances by the same measure used for w, so the drawn text fills
                    // the centred width.
                    x += g.MeasureString(ch.ToString(), Theme.SmallBold2, 100, sf).Width + spacing;
                }
        }
    }

    /// <summary>Optimization tile with a full-width slide toggle.</summary>
    public class SwitchTile : NControl
    {
        readonly string _title, _desc;
        readonly Func<bool> _read;
        readonly Func<bool, System.Threading.Tasks.Task> _set;
        /// <summary>
        /// null means the state is unknown: before Load completes, or after a read threw. Clicks
        /// are then ignored and the label shows "...".
        /// </summary>
        bool? _on;
        /// <summary>
        /// True while a write is in flight. It blocks further clicks and shows the busy label.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Knob position from 0 (off) to 1 (on). StepMore animates it.
        /// </summary>
        float _knobPos;
        readonly string _tag;
        /// <summary>
        /// An optional gold line just above the toggle row, skipped when null or empty.
        /// </summary>
        public string Info = "";

        public SwitchTile(string tag, string title, string desc,
                          Func<bool> read, Func<bool, System.Threading.Tasks.Task> set)
        {
            _tag = tag;
            _title = title;
            _desc = desc;
            _read = read;
            _set = set;
            Cursor = Cursors.Hand;
        }

        public async System.Threading.Tasks.Task Load()
        {
            // _read runs on the thread pool. Any exception leaves the state unknown.
            try { _on = await System.Threading.Tasks.Task.Run(_read); }
            catch { _on = null; }
            // After loading, the knob jumps straight to its position instead of sliding.
            _knobPos = _on == true ? 1 : 0;
            Invalidate();
        }

        protected override bool StepMore(float dt)
        {
            float target = _on == true ? 1 : 0;
            // Moves the knob toward the target at rate 9 and stops asking for frames within 0.01
            // of it.
            _knobPos = Anim.Approach(_knobPos, target, dt, 9f);
            return Math.Abs(_knobPos - target) > 0.01f;
        }

        protected override async void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // Unknown state or a write in progress makes the click a no-op.
            if (_busy || _on == null) return;
            _busy = true;
            Invalidate();
            bool target = !_on.Value;
            // After writing, the state is read back, so the toggle shows what _read reports rather
            // than the requested value. On an exception _on keeps its old value and an error is
            // shown. The finally block then clears busy and Kicks so the knob slides.
            try { await _set(target); _on = await System.Threading.Tasks.Task.Run(_read); }
            catch (Exception ex) { Ui.Error("Não foi possível mudar", ex.Message); }
            finally { _busy = false; Kick(); Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            // Console panel with notched top corners + cyan HUD lines.
            Theme.HudFrame(g, new RectangleF(0, 0, Width - 1, Height - 1),
                Theme.S(14), _on == true ? Theme.Cyan : Theme.Accent, HoverT * 0.6f, false);

            // A padding of 16 scaled units on each side. All text rows share the remaining width.
            int pad = Theme.S(16);
            int content = Width - pad * 2;
            Theme.Text(g, _tag, Theme.Tiny, Theme.Faint,
                new Rectangle(pad, Theme.S(14), content, Theme.S(14)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, _title, Theme.H2, Theme.Fore,
                new Rectangle(pad, Theme.S(30), content, Theme.S(24)), TextFormatFlags.EndEllipsis);

            // Description wraps above the full-width tech toggle.
            Theme.Text(g, _desc, Theme.Small, Theme.Dim,
                new Rectangle(pad, Theme.S(56), content, Theme.S(36)), TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
            if (!string.IsNullOrEmpty(Info))
                Theme.Text(g, Info, Theme.SmallBold2, Theme.Gold,
                    new Rectangle(pad, Height - Theme.S(68), content, Theme.S(20)), TextFormatFlags.EndEllipsis);

            // Technical sweep toggle: recessed bay, rounded corners, sliding knob.
            var track = new RectangleF(Width - pad - Theme.S(58), Height - pad - Theme.S(28),
                                       Theme.S(58), Theme.S(28));
            // The eased knob position drives every colour blend and the knob's x position below.
            float k = Anim.EaseOutCubic(_knobPos);
            using (var path = Theme.Round(track, Theme.S(7)))
            {
                // The track colour moves from slate to cyan as k rises. Fill alpha runs 12..52 and
                // edge alpha 90..230.
                var trackCol = Theme.Mix(Theme.Hex("#2A3656"), Theme.Cyan, k);
                using (var fill = new SolidBrush(Color.FromArgb((int)(12 + 40 * k), trackCol)))
                    g.FillPath(fill, path);
                using (var edge = new Pen(Color.FromArgb((int)(90 + 140 * k), trackCol), 1.2f))
                    g.DrawPath(edge, path);
            }
            // The glow is skipped while the knob is within 5% of off.
            if (k > 0.05f)
                Theme.Glow(g, new PointF(track.X + track.Width / 2f, track.Y + track.Height / 2f),
                    Theme.S(40), Theme.Cyan, (int)(70 * k));
            // The knob's x runs from track.X+3 to track.X+3+(58-32) = track.X+29. Its right edge
            // then sits at +55, which leaves the same 3-unit margin as on the left.
            var knob = new RectangleF(track.X + Theme.S(3) + (track.Width - Theme.S(32)) * k,
                                      track.Y + Theme.S(3), Theme.S(26), track.Height - Theme.S(6));
            using (var path = Theme.Round(knob, Theme.S(5)))
            using (var b = new LinearGradientBrush(RectangleF.Inflate(knob, 1, 1),
                Theme.Mix(Theme.Hex("#3A4766"), Color.White, k),
                Theme.Mix(Theme.Hex("#2C3858"), Theme.Hex("#BFE6FF"), k), 90f))
                g.FillPath(b, path);

            // Label priority: busy first, then unknown, then on or off.
            string label = _busy ? "APLICANDO..." : _on == null ? "..." : (_on == true ? "LIGADO" : "DESLIGADO");
            var col = _busy ? Theme.Gold : (_on == true ? Theme.Cyan : Theme.Faint);
            Theme.Text(g,label, Theme.Tiny, col,
                new Rectangle(pad, (int)track.Y, content, (int)track.Height), TextFormatFlags.VerticalCenter);
        }
    }

    internal static class WheelHelper
    {
        /// <summary>Forwards scrolling over non-scrolling cards to the page's VStack.</summary>
        public static void Forward(Control c, MouseEventArgs e)
        {
            // The nearest VStack ancestor receives the wheel delta. If no ancestor is a VStack,
            // nothing happens.
            for (Control p = c.Parent; p != null; p = p.Parent)
                if (p is VStack vs) { vs.Wheel(e.Delta); return; }
        }
    }

    /// <summary>Base for custom-drawn controls: hover/press animated on demand.</summary>
    public class NControl : Control, IAnimated
    {
        /// <summary>
        /// Hover and Down hold raw mouse state. HoverT and PressT are their animated 0..1
        /// counterparts for drawing.
        /// </summary>
        protected bool Hover, Down;
        protected float HoverT, PressT;

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Control over a Backdrop surface (cards, page-stack children) with
            // an opaque BackColor -> the backdrop stands in, so the gradient reads
            // as one continuous piece across cards and the background.
            if (Parent is IBackdropSurface && BackColor.A == 255)
            {
                // Any opaque NControl placed on a backdrop surface paints the shared Backdrop for
                // its clip area instead of its own BackColor.
                Backdrop.Paint(e.Graphics, this, e.ClipRectangle);
                return;
            }
            base.OnPaintBackground(e);
        }

        public NControl()
        {
            // Double-buffered user painting that repaints on resize, which the custom OnPaint
            // overrides here rely on.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Theme.Bg;
            ForeColor = Theme.Fore;
            Font = Theme.Body;
        }

        /// <summary>
        /// Every state change calls this so Step runs and the animated values catch up.
        /// </summary>
        protected void Kick() { Anim.Request(this); }

        protected override void OnMouseEnter(EventArgs e) { Hover = true; Kick(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears Down, so a press dragged off the control does not stay pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { Hover = false; Down = false; Kick(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { Down = true; Kick(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { Down = false; Kick(); base.OnMouseUp(e); }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            WheelHelper.Forward(this, e);
            base.OnMouseWheel(e);
        }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        public bool Step(float dt)
        {
            // HoverT goes toward 1 only while hovered and enabled, at rate 14. PressT follows Down
            // faster, at rate 22.
            HoverT = Anim.Approach(HoverT, (Hover && Enabled) ? 1 : 0, dt, 14f);
            PressT = Anim.Approach(PressT, Down ? 1 : 0, dt, 22f);
            // more stays true until each animated value equals its target.
            bool more = (HoverT != ((Hover && Enabled) ? 1 : 0)) || (PressT != (Down ? 1 : 0));
            // The non-short-circuit | makes StepMore run on every step, even while hover is still
            // animating. Otherwise subclass clocks such as _needleTime and _pulse would stall.
            return more | StepMore(dt);
        }
        /// <summary>
        /// By default there is no extra animation, so only hover and press keep a control stepping.
        /// </summary>
        protected virtual bool StepMore(float dt) { return false; }
    }

    /// <summary>Panel with double buffering (smooth content swap).</summary>
    public class BufferedPanel : Panel, IBackdropSurface
    {
        public BufferedPanel()
        {
            // Double buffering keeps content swaps inside the panel from flickering.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.ResizeRedraw, true);
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The shared Backdrop always replaces the base background. Because this panel is an
            // IBackdropSurface, its opaque NControl children paint the same backdrop.
            Backdrop.Paint(e.Graphics, this, e.ClipRectangle);
        }
    }
}
