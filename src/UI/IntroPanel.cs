/*
 * Plays a timed brand intro over a background that is painted once through a Layer under a fixed
 * key. StepMore advances _time only while the panel is on screen, faster in Light mode. OnPaint
 * rebuilds each frame from _time alone: every element takes a 0..1 progress from Seg over its own
 * window in seconds, then eases, scales and fades by it, so any time value yields a complete
 * frame. The moving layers go down in a fixed order, and a full-panel flash is painted last.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace Cylelix.UI
{
    /// <summary>
    /// Brand intro sequence:
    ///  1) beam of light grows from the center, becomes a line and fades
    ///  2) two rings of light expand and fade
    ///  3) spinning rings and a burst of 18 sparks around the logo
    ///  4) the mark condenses into place (1.9x to 1x) with a glass shine
    ///  5) "CYLELIX" + "OPTIMIZER" type in, then a loading bar with status
    /// </summary>
    public class IntroPanel : NControl
    {
        /// <summary>
        /// Static with a fixed seed, so the dust layout and spark jitter repeat across runs; each
        /// instance takes 156 values in field order.
        /// </summary>
        private static readonly Random Rng = new Random(11);
        private readonly Layer _layer = new Layer();

        private readonly PointF[] _dustPos = Enumerable.Range(0, 46).Select(_ => new PointF((float)Rng.NextDouble(), (float)Rng.NextDouble())).ToArray();
        /// <summary>
        /// Dust speed runs 0.02 to 0.07 of the height per second of timeline.
        /// </summary>
        private readonly float[] _dustSpeed = Enumerable.Range(0, 46).Select(_ => 0.02f + (float)Rng.NextDouble() * 0.05f).ToArray();

        // Ray sparks: per-index angle with a little jitter
        private readonly float[] _spark = Enumerable.Range(0, 18)
            .Select(i => i * 20f + (float)Rng.NextDouble() * 12f).ToArray();

        private float _time;
        public string Status = "";
        private static readonly Font NameFont = BrandFonts.Get(BrandFonts.Archivo, 40, FontStyle.Regular);
        private static readonly Font SubFont = BrandFonts.Get(BrandFonts.InterSemiBold, 11.5f, FontStyle.Regular);

        public IntroPanel()
        {
            // Every segment in OnPaint ends by 2.0, so any start value of 2.0 or more shows the
            // settled frame; Full and Light start at 0 and play every phase.
            _time = Anim.Mode == AnimMode.Off ? 3.0f : 0f; // Off: skip straight to the final state
            Kick();
        }

        protected override bool StepMore(float dt)
        {
            // Time only advances while the panel is on screen.
            if (!Anim.OnScreen(this)) return true;

            // Light plays the same timeline faster.
            _time += Anim.Mode == AnimMode.Light ? dt * 2.2f : dt;
            // This returns true even after 2.0, when every window has closed, because the loading
            // sweep, rings, dust and logo float keep moving with _time.
            return true;
        }

        // === timeline (seconds) ===
        private static float Seg(float t, float a, float b) => Math.Max(0f, Math.Min(1f, (t - a) / (b - a)));
        /// <summary>
        /// Seg, above, maps t linearly across [a, b] into 0..1, e.g. Seg(1.0, 0.7, 1.3) = 0.5. Back
        /// is an ease-out-back curve: Back(0) = 0 and Back(1) = 1, and it overshoots between, e.g.
        /// Back(0.8) ≈ 1.047.
        /// </summary>
        private static float Back(float x) => 1f + 2.70158f * (float)Math.Pow(x - 1f, 3) + 1.70158f * (float)Math.Pow(x - 1f, 2);

        /// <summary>
        /// Cy is the shared centre for the beam, rings and mark; the dot field in PaintStatic also
        /// fades out from it.
        /// </summary>
        private float Cy => Height * 0.37f;
        private int LogoS => Theme.S(132);

        private void PaintStatic(Graphics g)
        {
            // Base: very deep blue fading to black
            using (var bg = new LinearGradientBrush(new Rectangle(0, -1, Width, Height + 2),
                Themes.T("#061033"), Theme.Hex("#010205"), 90f))
                g.FillRectangle(bg, 0, 0, Width, Height);

            // Dots sit every 20 scaled units. d is the distance from (centre, Cy) in fractions of
            // width and height, and alpha falls from 36 to 0 at d ≈ 0.53. Dots of alpha 2 or less
            // are skipped, so only a soft patch around the logo is drawn.
            float step = Theme.Sf(20);
            for (float yy = step / 2f; yy < Height; yy += step)
                for (float xx = step / 2f; xx < Width; xx += step)
                {
                    float d = (float)Math.Sqrt(Math.Pow((xx - Width / 2f) / Width, 2) + Math.Pow((yy - Cy) / Height, 2));
                    int al = (int)(36 * Math.Max(0, 1 - d * 1.9));
                    if (al > 2)
                        using (var b = new SolidBrush(Theme.A(Theme.Ice, al)))
                            g.FillRectangle(b, xx, yy, Theme.Sf(1.3f), Theme.Sf(1.3f));
                }

            float horizon = Height * 0.72f;
            float cx = Width / 2f;

            // Retro 80s perspective grid: bars fanning out to a vanishing point, plus horizontal ladder
            var st = g.Save();
            // The clip keeps the grid below the horizon; the fan lines start there and run past
            // the bottom edge.
            g.SetClip(new RectangleF(0, horizon, Width, Height - horizon));
            using (var bar = new Pen(Color.FromArgb(80, 40, 170, 255), 1f))
            {
                // There are 41 lines. Their tops are 30 scaled units apart on the horizon and
                // their ends 170 apart below the bottom, which fans them out.
                for (int i = -20; i <= 20; i++)
                    g.DrawLine(bar, cx + i * Theme.Sf(30), horizon, cx + i * Theme.Sf(170), Height + Theme.Sf(30));
                for (int j = 1; j <= 10; j++)
                {
                    float pp = j / 10f;
                    // Squared spacing crowds the lines toward the horizon: j = 1 sits 1% into the
                    // band, j = 5 at 25% and j = 10 on the bottom edge.
                    float yy = horizon + (Height - horizon) * (pp * pp);
                    g.DrawLine(bar, 0, yy, Width, yy);
                }
            }
            // This covers the upper half of the grid band, opaque at the horizon and fading to
            // transparent downward.
            using (var fade = new LinearGradientBrush(
                new RectangleF(0, horizon - 1, Width, (Height - horizon) * 0.5f + 2),
                Theme.Hex("#020617"), Color.FromArgb(0, 2, 6, 23), 90f))
                g.FillRectangle(fade, 0, horizon, Width, (Height - horizon) * 0.5f);
            g.Restore(st);

            // Retro horizon line + violet glow
            using (var hz = new LinearGradientBrush(new RectangleF(0, horizon - 1, Width, 3f),
                Color.Transparent, Color.Transparent, 0f)
            {
                InterpolationColors = new ColorBlend
                {
                    Colors = new[] { Color.FromArgb(0, Theme.Cyan), Color.FromArgb(220, Theme.Cyan), Color.FromArgb(0, Theme.Cyan) },
                    Positions = new[] { 0f, 0.5f, 1f }
                }
            })
                g.FillRectangle(hz, 0, horizon - Theme.Sf(1), Width, Theme.Sf(2));
            Theme.Glow(g, new PointF(Width * 0.92f, 0), Width * 0.4f, Theme.Hex("#7A3CFF"), 70);

            // HUD frame
            Theme.HudFrame(g, new RectangleF(0, 0, Width - 1, Height - 1), Theme.S(22), Theme.Accent, 0f, vivid: true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            // The key is constant because PaintStatic reads no per-instance setting other than the
            // panel size.
            _layer.Draw(g, Width, Height, "intro", PaintStatic);

            float t = _time, cx = Width / 2f, cy = Cy;
            bool full = Anim.Mode == AnimMode.Full;

            // 1) BEAM OF LIGHT: grows from the node > stays as a line > disappears
            float bm = Seg(t, 0.35f, 0.70f) * (1f - 0.45f * Seg(t, 0.90f, 1.80f));
            // bm is 0 before 0.35 s and 1 at 0.70, then sinks to 0.55 by 1.80 and stays there. At
            // t = 1.8 the wide glow alpha is 150 * 0.55 = 82.
            Theme.Glow(g, new PointF(cx, cy), Width * 0.55f, Theme.Accent, (int)(150 * bm));
            Theme.Glow(g, new PointF(cx, cy), Width * 0.22f, Theme.Accent2, (int)(110 * bm));

            float bp = Seg(t, 0.00f, 0.38f);     // point expanding > line forming
            float be = Seg(t, 0.38f, 0.60f);     // beam dissolving
            // The line grows over 0..0.38 s and fades over 0.38..0.60, so it is drawn only for t
            // between 0 and 0.60.
            if (bp > 0f && be < 1f)
            {
                float hw = Width * Anim.EaseOutCubic(bp) * 0.5f;
                int a = (int)(255 * (1f - be));
                using (var beam = new LinearGradientBrush(
                    new RectangleF(cx - hw - 1, cy - 2, hw * 2 + 2, 4),
                    Color.Transparent, Color.Transparent, 0f)
                { InterpolationColors = new ColorBlend
                    {
                        Colors = new[] { Theme.A(Theme.Accent, 0), Theme.A(Color.White, a), Theme.A(Theme.Accent, 0) },
                        Positions = new[] { 0f, 0.5f, 1f }
                    } })
                    g.FillRectangle(beam, cx - hw, cy - Theme.Sf(1.5f), hw * 2, Theme.Sf(3));
                Theme.Glow(g, new PointF(cx, cy), Theme.S(40) + hw * 0.3f, Theme.Ice, (int)(a * 0.7f));
            }

            // 2) OUTWARD RINGS: 2 light expansions from the core
            for (int ring = 0; ring < 2; ring++)
            {
                // Ring 0 runs over 0.38..1.25 s and ring 1 over 0.50..1.40, and both are skipped
                // at either end. Each grows from 40 scaled units by up to 62% of the width,
                // thinning from 3 to 1 as it fades.
                float tt = Seg(t, 0.38f + ring * 0.12f, 1.25f + ring * 0.15f);
                if (tt <= 0f || tt >= 1f) continue;
                float rad = Theme.S(40) + Width * 0.62f * Anim.EaseOutCubic(tt);
                using (var pen = new Pen(Theme.A(ring == 0 ? Theme.Accent2 : Theme.Gold, (int)(220 * (1f - tt))),
                    Theme.Sf(3f - 2f * tt)))
                    g.DrawEllipse(pen, cx - rad, cy - rad, rad * 2, rad * 2);
            }

            // 3) RINGS AROUND THE LOGO — shrinking to their final size
            float logoIn = Seg(t, 0.70f, 1.30f);
            if (logoIn > 0f)
            {
                // dashed ring with four arcs + inner gold arcs (rotating in Full only)
                var st = g.Save();
                g.TranslateTransform(cx, cy);
                // The outer radius starts at 1.25 times its final 0.95 * LogoS and shrinks to that
                // as logoIn reaches 1.
                float rOut = LogoS * 0.95f * (1.25f - 0.25f * Anim.EaseOutCubic(logoIn));
                // In Full mode the dashed ring and accent arcs turn 22 degrees per second. The
                // second rotation is relative to the first, so the gold arcs turn at 22 - 50 =
                // -28. Other modes keep both still.
                g.RotateTransform(t * (full ? 22f : 0f));
                using (var rg = new Pen(Theme.A(Theme.Accent2, (int)(110 * logoIn)), Theme.Sf(1.4f)) { DashStyle = DashStyle.Dash })
                    g.DrawEllipse(rg, -rOut, -rOut, rOut * 2, rOut * 2);
                // Four accent arcs, 22 degrees each, start at 10, 100, 190 and 280 degrees.
                for (int d = 0; d < 4; d++)
                    using (var arc = new Pen(Theme.A(Theme.Accent, (int)(230 * logoIn)), Theme.Sf(3f)))
                        g.DrawArc(arc, -rOut, -rOut, rOut * 2, rOut * 2, d * 90 + 10, 22);
                g.RotateTransform(-t * (full ? 50f : 0f));
                float rIn = LogoS * 0.78f;
                using (var arc = new Pen(Theme.A(Theme.Gold, (int)(230 * logoIn)), Theme.Sf(2.6f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.DrawArc(arc, -rIn, -rIn, rIn * 2, rIn * 2, 200, 70);
                    g.DrawArc(arc, -rIn, -rIn, rIn * 2, rIn * 2, 20, 70);
                }
                g.Restore(st);
            }

            // ambient gold dust (Full only)
            if (full && t > 0.6f)
            {
                // Dust fades in over 0.6..1.4 s and wraps upward. Negative % results get 1 added,
                // and every fourth mote is gold.
                float a = Seg(t, 0.6f, 1.4f);
                for (int i = 0; i < _dustPos.Length; i++)
                {
                    float yy = (_dustPos[i].Y - t * _dustSpeed[i]) % 1f;
                    if (yy < 0) yy += 1f;
                    var pt = new PointF(_dustPos[i].X * Width, yy * Height);
                    float tw = 0.5f + 0.5f * (float)Math.Sin(t * 2.4 + i);
                    Theme.Glow(g, pt, Theme.S(5), i % 4 == 0 ? Theme.Gold : Theme.Ice, (int)((40 + 110 * tw) * a));
                }
            }

            // 4) SPARK BURST: 18 rays flying outward
            float burst = Seg(t, 0.85f, 1.5f);
            if (burst > 0f && burst < 1f)
            {
                // Spark angles are i * 20 plus up to 12 degrees of jitter, so the 18 rays cover
                // the circle. Over 0.85..1.5 s each ray moves out from 0.55 * LogoS by up to 35%
                // of the width, while its length shrinks from 26 units to 0 and it fades.
                foreach (float th0 in _spark)
                {
                    double th = th0 * Math.PI / 180;
                    float r1 = LogoS * 0.55f + Width * 0.35f * Anim.EaseOutCubic(burst);
                    float len = Theme.S(26) * (1f - burst);
                    var p1 = new PointF(cx + (float)Math.Cos(th) * r1, cy + (float)Math.Sin(th) * r1);
                    var p2 = new PointF(cx + (float)Math.Cos(th) * (r1 + len), cy + (float)Math.Sin(th) * (r1 + len));
                    using (var pen = new Pen(Theme.A(Theme.Mix(Theme.Gold, Color.White, 0.3), (int)(255 * (1f - burst))), Theme.Sf(2.2f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawLine(pen, p1, p2);
                }
            }

            // 5) the mark appears, condensing from 1.9x to 1x with overshoot
            float phase = Seg(t, 0.42f, 1.00f);
            if (phase > 0f && Assets.Mark != null)
            {
                // Because Back overshoots, the mark dips below its final size before settling: at
                // phase 0.8 the scale is 1.9 - 0.9 * 1.047 ≈ 0.96.
                float scale = 1.9f - 0.9f * Back(phase);          // 1.9 -> 1.0, with overshoot
                // Opacity ramps over the first 0.2 s of the scale phase.
                float fin = Seg(t, 0.42f, 0.62f);
                // The bob starts at t = 1.6 with sin(0) = 0, so the mark does not jump when it
                // begins.
                float floatY = full && t > 1.6f ? (float)Math.Sin((t - 1.6f) * 1.6f) * Theme.Sf(3) : 0;
                float ds = LogoS * scale;
                var dr = new RectangleF(cx - ds / 2f, cy - ds / 2f + floatY, ds, ds);
                Theme.Glow(g, new PointF(cx, cy), ds * 0.95f, Theme.Accent, (int)(140 * fin));
                float pulse = Seg(t, 0.90f, 1.15f) * (1f - Seg(t, 1.15f, 1.7f));
                Theme.Glow(g, new PointF(cx, cy), ds * 0.7f, Theme.Gold, (int)(170 * pulse));

                // The bitmap is scaled to LogoS and stretched to ds, so the 1.9x start is
                // upsampled. The previous interpolation mode is put back after the draw.
                var pbmp = Assets.Scaled(Assets.Mark, LogoS);
                var oldInterp = g.InterpolationMode;
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                using (var ia = new ImageAttributes())
                {
                    // Matrix33 multiplies each pixel's alpha by fin, which fades the image in.
                    ia.SetColorMatrix(new ColorMatrix { Matrix33 = fin }); // alpha for the fade
                    g.DrawImage(pbmp, Rectangle.Round(dr), 0, 0, pbmp.Width, pbmp.Height,
                        GraphicsUnit.Pixel, ia);
                }
                g.InterpolationMode = oldInterp;

                // glass shine sweeping across the logo
                float shinePhase = Seg(t, 1.25f, 1.70f);
                if (shinePhase > 0f && shinePhase < 1f)
                {
                    using (var clip = Theme.Round(RectangleF.Inflate(dr, -ds * 0.05f, -ds * 0.05f), ds * 0.22f))
                    {
                        var st = g.Save();
                        g.SetClip(clip, CombineMode.Intersect);
                        // The shine's left edge travels from half a width before dr to 1.5 widths
                        // after it, so it enters and leaves the logo fully. The rounded clip,
                        // inset by 5%, keeps it on the mark.
                        float sx = dr.X - ds * 0.5f + shinePhase * ds * 2f;
                        using (var path = new GraphicsPath())
                        {
                            path.AddPolygon(new[] { new PointF(sx, dr.Bottom), new PointF(sx + ds * 0.25f, dr.Y),
                                new PointF(sx + ds * 0.45f, dr.Y), new PointF(sx + ds * 0.20f, dr.Bottom) });
                            using (var sb = new SolidBrush(Color.FromArgb(70, 255, 255, 255)))
                                g.FillPath(sb, path);
                        }
                        g.Restore(st);
                    }
                }
            }

            // 7) TEXT: CYLELIX "typing" in + OPTIMIZER (manually — measures the width;
            //    no spaces between letters -> no gigantic gap)
            const string nameStr = "CYLELIX";
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            var fmt = StringFormat.GenericTypographic;
            float ny = cy + LogoS * 0.5f + Theme.S(34);
            // Letters are measured and drawn one by one with the typographic format, so each gap
            // is exactly 6 scaled units and the word is centred on the summed widths.
            float[] w = nameStr.Select(ch => g.MeasureString(ch.ToString(), NameFont, 1000, fmt).Width).ToArray();
            float gap = Theme.Sf(6);
            float total = w.Sum() + gap * (nameStr.Length - 1);
            float x = cx - total / 2f;
            for (int i = 0; i < nameStr.Length; i++)
            {
                // Letter i fades in over 0.35 s, starting 0.07 s after the previous letter, and
                // rises 18 units into place. The last letter starts at 1.42 s and is gold.
                float ph = Seg(t, 1.0f + i * 0.07f, 1.35f + i * 0.07f);
                if (ph > 0f)
                {
                    float a = Anim.EaseOutCubic(ph);
                    using (var fb = new SolidBrush(Theme.A(i == nameStr.Length - 1 ? Theme.Gold : Theme.Fore, (int)(255 * a))))
                        g.DrawString(nameStr[i].ToString(), NameFont, fb, x, ny + (1f - a) * Theme.S(18), fmt);
                }
                // x also advances for letters not yet shown, so every letter lands at a fixed
                // position.
                x += w[i] + gap;
            }

            float subPh = Seg(t, 1.35f, 1.9f);
            if (subPh > 0f)
            {
                const string sub = "O P T I M I Z E R";
                // Spacing closes from 17 scaled units to 1 as the subtitle fades in, and the
                // spaces in the string count as letters. The width is recomputed each frame, so
                // the line stays centred while it tightens.
                float ls = Theme.Sf(1) + Theme.Sf(16) * (1f - Anim.EaseOutCubic(subPh));
                float[] ws = sub.Select(ch => g.MeasureString(ch.ToString(), SubFont, 1000, fmt).Width).ToArray();
                float tw = ws.Sum() + ls * (sub.Length - 1);
                float sx = cx - tw / 2f;
                float sy = ny + Theme.S(56);
                using (var sb = new SolidBrush(Theme.A(Theme.Accent2, (int)(255 * subPh))))
                    for (int i = 0; i < sub.Length; i++)
                    {
                        g.DrawString(sub[i].ToString(), SubFont, sb, sx, sy, fmt);
                        sx += ws[i] + ls;
                    }
            }
            // GenericTypographic hands out a new copy on every call, so each frame frees its own.
            fmt.Dispose();

            // 8) LOADING BAR + status
            float barPh = Seg(t, 1.5f, 2.0f);
            // The bar fades in over 1.5..2.0 s, the last window of the timeline.
            if (barPh > 0f)
            {
                var track = new RectangleF(Width * 0.30f, Height - Theme.S(54), Width * 0.40f, Theme.Sf(4));
                Theme.FillRound(g, Theme.A(Theme.Track, (int)(230 * barPh)), track, track.Height / 2f);
                float bw = track.Width * 0.35f;
                // The sweep starts fully left of the track and loops every 1 / 0.7 ≈ 1.43 s; the
                // rounded clip hides the band outside the track.
                float pos = track.X - bw + ((t * 0.7f) % 1f) * (track.Width + bw);
                var st = g.Save();
                using (var clip = Theme.Round(track, track.Height / 2f))
                    g.SetClip(clip, CombineMode.Intersect);
                // The brush rectangle is 1 unit wider on each side than the band, so the tiled
                // gradient does not wrap into it.
                using (var sw = new LinearGradientBrush(new RectangleF(pos - 1, track.Y, bw + 2, track.Height),
                    Theme.Accent, Theme.Gold, 0f)
                { InterpolationColors = new ColorBlend
                    {
                        Colors = new[] { Theme.A(Theme.Accent, 0), Theme.Accent2, Theme.A(Theme.Gold, 0) },
                        Positions = new[] { 0f, 0.5f, 1f }
                    } })
                    g.FillRectangle(sw, pos, track.Y, bw, track.Height);
                g.Restore(st);
                Theme.Text(g, Status, Theme.Small, Theme.A(Theme.Ice, (int)(210 * barPh)),
                    new Rectangle(0, (int)track.Bottom + Theme.S(8), Width, Theme.S(20)), TextFormatFlags.HorizontalCenter);
            }

            // flash on arrival
            float flash = Seg(t, 0.40f, 0.48f) * (1f - Seg(t, 0.48f, 0.85f));
            // The flash rises over 0.40..0.48 s and fades by 0.85. It is drawn last, over
            // everything, at up to alpha 110.
            if (flash > 0f)
                using (var fl = new SolidBrush(Color.FromArgb((int)(110 * flash), 220, 235, 255)))
                    g.FillRectangle(fl, ClientRectangle);
        }

        protected override void Dispose(bool disposing)
        {
            // NameFont/SubFont are shared through BrandFonts and not disposed here.
            if (disposing) _layer.Dispose();
            base.Dispose(disposing);
        }
    }
}
