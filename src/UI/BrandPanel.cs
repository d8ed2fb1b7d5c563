/*
 * Draws a splash screen over a gradient background whose glows, and the progress track when
 * ShowProgress is set, are painted once through a Layer. On top it draws a rotating dashed ring
 * with an arc, twinkling stars, a logo (or the text CYLELIX when Assets.Full is null) and, when
 * ShowProgress is set, a looping sweep with the Status text. StepMore moves _appear toward 1 for
 * the fade-in and advances _time for motion, and OnPaint derives every moving position from those
 * two values.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Cylelix.UI
{
    /// <summary>
    /// Splash — deep background with soft glows, drifting stars and the logo with an energy ring.
    /// The background is drawn once into a cached layer; only the animated details (stars/ring/logo) move.
    /// </summary>
    public class BrandPanel : NControl, IAmbient
    {
        /// <summary>
        /// Static with a fixed seed, so the first instance always gets the same layout; each
        /// instance takes the next 120 values (80 for positions, 40 for speeds).
        /// </summary>
        private static readonly Random Rng = new Random(3);
        private readonly Layer _layer = new Layer();

        /// <summary>
        /// Positions are fractions of width and height, so stars keep their layout when the panel
        /// is resized.
        /// </summary>
        private readonly PointF[] _starPos = Enumerable.Range(0, 40).Select(_ => new PointF((float)Rng.NextDouble(), (float)Rng.NextDouble())).ToArray();
        /// <summary>
        /// Speed runs 0.015 to 0.055 of the panel height per unit of _time.
        /// </summary>
        private readonly float[] _starSpeed = Enumerable.Range(0, 40).Select(_ => 0.015f + (float)Rng.NextDouble() * 0.04f).ToArray();

        private float _appear;
        private float _time;
        public string Status = "";
        public int LogoHeight = Theme.S(220);
        public string Tagline = "IDEIAS QUE CHEGAM MAIS LONGE";
        public bool ShowProgress;

        public BrandPanel() { Kick(); }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            Kick();
        }

        protected override bool StepMore(float dt)
        {
            _appear = Anim.Approach(_appear, 1f, dt, 2.6f);
            // IAmbient: keeps the ambient animation (ring/stars) running after the fade-in
            bool alive = Anim.KeepAmbient(this);
            // While progress is showing on screen, keep animating the progress sweep
            bool staging = ShowProgress && Anim.OnScreen(this);
            if (alive || staging) _time += dt;
            // Returns true while anything still moves: the fade-in until _appear reaches 1, or the
            // ambient or progress motion.
            return _appear < 1f || alive || staging;
        }

        /// <summary>
        /// The logo centre moves up from 45% to 42% of the height to leave room for the progress
        /// bar.
        /// </summary>
        private float CenterY => Height * (ShowProgress ? 0.42f : 0.45f);

        // Static pass, cached in the layer.
        private void PaintStatic(Graphics g)
        {
            // The brush rectangle reaches one pixel past the top and bottom so the tiled gradient
            // does not repeat inside the filled area.
            using (var bg = new LinearGradientBrush(
                new Rectangle(0, -1, Width, Height + 2),
                Themes.T("#0A1A40"), Themes.T("#03060D"), 70f)) g.FillRectangle(bg, 0, 0, Width, Height);

            float cx = Width / 2f, cy = CenterY;
            Theme.Glow(g, new PointF(cx, cy), Math.Max(Width, Height) * 0.55f, Theme.Accent, 95);
            Theme.Glow(g, new PointF(Width * 0.9f, Height * 0.1f), Width * 0.5f, Theme.Accent2, 35);
            Theme.Glow(g, new PointF(Width * 0.1f, Height * 0.95f), Width * 0.5f, Theme.Violet, 30);

            // The empty track never moves, so it is baked into the cached layer and OnPaint adds
            // only the sweep.
            if (ShowProgress)
            {
                var track = ProgressBar;
                Theme.FillRound(g, Theme.A(Theme.Track, 220), track, track.Height / 2f);
            }
        }

        private RectangleF ProgressBar => new RectangleF(Width * 0.2f, Height - Theme.S(62), Width * 0.6f, Theme.Sf(4));

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            float t = _time;
            float appear = Anim.EaseOutCubic(_appear);
            bool full = Anim.Mode == AnimMode.Full;

            // The cache key changes with ShowProgress, the one setting besides size that changes
            // what PaintStatic draws.
            _layer.Draw(g, Width, Height, ShowProgress ? "p" : "", PaintStatic);

            float cx = Width / 2f, cy = CenterY;

            // Logo with a multi-layer energy ring
            using (var ring = new Pen(Theme.A(Theme.Accent2, 40), Theme.Sf(1.2f)) { DashStyle = DashStyle.Dash })
            {
                var st = g.Save();
                g.TranslateTransform(cx, cy);
                // The dashed ring turns 12 degrees per unit of time. The second rotation is
                // relative to the first, so the arc turns at 12 - 30 = -18, the other way. In
                // modes other than Full both stay still.
                if (full) g.RotateTransform(t * 12f);
                float r = LogoHeight * 0.78f;
                g.DrawEllipse(ring, -r, -r, r * 2, r * 2);
                if (full) g.RotateTransform(-t * 30f);
                float r2 = LogoHeight * 0.62f;
                using (var ring2 = new Pen(Theme.A(Theme.Accent, 55), Theme.Sf(1.4f)))
                    g.DrawArc(ring2, -r2, -r2, r2 * 2, r2 * 2, 0, 110);
                g.Restore(st);
            }

            // Stars (Full only)
            if (full)
            {
                for (int i = 0; i < _starPos.Length; i++)
                {
                    // Stars drift upward and wrap. C# % keeps the dividend's sign, so negatives
                    // are moved into 0..1: Y 0.2, t 10 and speed 0.03 give -0.1, then 0.9.
                    float yy = (_starPos[i].Y - t * _starSpeed[i]) % 1f;
                    if (yy < 0) yy += 1f;
                    var pt = new PointF(_starPos[i].X * Width + (float)Math.Sin(t + i) * Theme.Sf(6), yy * Height);
                    // The twinkle factor lies in 0..1 with a phase per star, so alpha runs 50..160
                    // once fully appeared.
                    float tw = 0.5f + 0.5f * (float)Math.Sin(t * 2.2 + i * 1.3);
                    Theme.Glow(g, pt, Theme.S(5), (i % 3 == 0) ? Theme.Accent2 : Theme.Ice, (int)((50 + 110 * tw) * appear));
                }
            }

            // Full logo (same as AboutPanel)
            if (Assets.Full != null)
            {
                int lh = LogoHeight;
                int lw = Assets.WidthFor(Assets.Full, lh);
                // The logo bobs up to 5 scaled units in Full mode and starts 30 units low, rising
                // into place as appear reaches 1.
                float floatY = full ? (float)Math.Sin(t * 1.2) * Theme.Sf(5) : 0f;
                float rise = (1f - appear) * Theme.Sf(30);
                Assets.Draw(g, Assets.Full, lh, cx - lw / 2f, cy - lh / 2f + floatY + rise, appear);
            }
            else
            {
                Theme.Text(g, "CYLELIX", Theme.Huge, Theme.Fore,
                    new Rectangle(0, (int)cy - Theme.S(30), Width, Theme.S(60)),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            // Progress + status (during checking — on the splash)
            if (ShowProgress)
            {
                var track = ProgressBar;
                float bw = track.Width * 0.35f;
                // At phase 0 the band's right edge sits on track.X, and near phase 1 its left edge
                // reaches the track's right end. It loops every 1 / 0.7 ≈ 1.43 units of time, and
                // the rounded clip hides whatever lies outside the track.
                float pos = track.X - bw + ((t * 0.7f) % 1f) * (track.Width + bw);
                var st = g.Save();
                using (var clip = Theme.Round(track, track.Height / 2f))
                    g.SetClip(clip, CombineMode.Intersect);
                using (var sw = new LinearGradientBrush(
                    new RectangleF(pos - 1, track.Y, bw + 2, track.Height),
                    Theme.Accent, Theme.Accent2, 0f)
                {
                    InterpolationColors = new ColorBlend
                    {
                        Colors = new[] { Theme.A(Theme.Accent, 0), Theme.Accent2, Theme.A(Theme.Accent, 0) },
                        Positions = new[] { 0f, 0.5f, 1f }
                    }
                })
                    g.FillRectangle(sw, pos, track.Y, bw, track.Height);
                g.Restore(st);

                Theme.Text(g, Status, Theme.Small, Theme.A(Theme.Ice, (int)(220 * appear)),
                    new Rectangle(0, (int)track.Bottom + Theme.S(10), Width, Theme.S(20)),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _layer.Dispose();
            base.Dispose(disposing);
        }
    }
}
