/*
 * Draws and handles a theme picker that is split into three vertical bands. The top band is a row
 * of accent swatches, the middle band holds three background-preset cards, and the bottom band is
 * a large mock-up of the application. Both band layouts are recomputed from Width on every hit
 * test and on every paint. Mouse move and leave only update the hover indices and repaint. A click
 * sends the chosen accent or base to Themes.Apply and then raises Applied. After a theme change,
 * _pop restarts from 0 and StepMore eases it back to 1, and OnPaint reads it to animate the
 * selection glow and ring.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Cylelix.UI
{
    /// <summary>Theme designer: accent swatches (one click changes everything) + base/background presets with a live preview grid.</summary>
    public class ThemePicker : NControl, IThemed
    {
        /// <summary>
        /// Number of swatches. Any index at or past Themes.Accents.Count is the custom-colour
        /// swatch, both for clicks and for painting.
        /// </summary>
        private const int Count = 10;

        /// <summary>
        /// Raised after every successful Themes.Apply from a swatch or card click. It is not raised
        /// when the colour dialog is cancelled.
        /// </summary>
        public event Action Applied;

        /// <summary>
        /// Index of the swatch or base card under the mouse, or -1 for none.
        /// </summary>
        private int _hoverSwatch = -1;
        private int _hoverBase = -1;
        /// <summary>
        /// Selection animation progress from 0 to 1. At 1 the glow and ring are at rest.
        /// </summary>
        private float _pop = 1f;

        public ThemePicker()
        {
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Restarts the selection animation from 0 and calls Kick so that StepMore can bring _pop
        /// back up to 1.
        /// </summary>
        public void ThemeChanged() { _pop = 0f; Kick(); }

        private int Pad => 0;
        private int Sw => Theme.S(42);
        /// <summary>
        /// Spaces the swatches so that the first sits at x=0 and the last ends near the right edge.
        /// For example, Width 460 and Sw 42 give gap (460-42)/9 = 46, so swatch 9 starts at x=414
        /// and ends at 456. The divisor 9 matches Count-1.
        /// </summary>
        private Rectangle SwatchRect(int i)
        {
            int gap = (Width - Sw) / 9;
            return new Rectangle(i * gap, Theme.S(26), Sw, Sw);
        }

        /// <summary>
        /// Three equal cards with a gap of pad between them. With S(12)=12 and Width 460,
        /// w=(460-24)/3=145 and x is 0, 157 and 314.
        /// </summary>
        private Rectangle BaseRect(int i)
        {
            int pad = Theme.S(12);
            int w = (Width - pad * 2) / 3;
            return new Rectangle(i * (w + pad), Theme.S(132), w, Theme.S(124));
        }

        /// <summary>
        /// Fills everything below y=S(296). The width and height are one pixel short so the border
        /// drawn in OnPaint stays inside the control.
        /// </summary>
        private Rectangle PreviewRect => new Rectangle(0, Theme.S(296), Width - 1, Height - Theme.S(296) - 1);

        /// <summary>
        /// Returns true while _pop is still below 0.999, so animation steps continue until the ring
        /// and glow have settled.
        /// </summary>
        protected override bool StepMore(float dt)
        {
            _pop = Anim.Approach(_pop, 1f, dt, 7.0f);
            return _pop < 0.999f;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hs = -1, hb = -1;
            // Swatch hit areas are grown by 4 unscaled pixels on each side. If two areas overlap,
            // the later index wins.
            for (int i = 0; i < Count; i++) if (Rectangle.Inflate(SwatchRect(i), 4, 4).Contains(e.Location)) hs = i;
            for (int i = 0; i < 3; i++) if (BaseRect(i).Contains(e.Location)) hb = i;
            // Repaints only when either hover index actually changes, which keeps plain mouse
            // movement over one item cheap.
            if (hs != _hoverSwatch || hb != _hoverBase)
            {
                _hoverSwatch = hs; _hoverBase = hb; Invalidate();
            }
            Cursor = (hs >= 0 || hb >= 0) ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hoverSwatch = _hoverBase = -1;
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Swatches are tested before cards, and the first hit returns, so one click applies at
            // most one change.
            for (int i = 0; i < Count; i++)
                if (Rectangle.Inflate(SwatchRect(i), 4, 4).Contains(e.Location)) { PickAccent(i); return; }
            for (int i = 0; i < 3; i++)
                if (BaseRect(i).Contains(e.Location)) { Themes.Apply(Themes.AccentId, Themes.Bases[i].Id, null, true, true); Applied?.Invoke(); return; }
        }

        private void PickAccent(int i)
        {
            // Indices inside the preset list apply that accent directly while keeping the current
            // base.
            if (i < Themes.Accents.Count)
            {
                Themes.Apply(Themes.Accents[i].Id, Themes.BaseId, null, true, true);
                Applied?.Invoke();
                return;
            }
            // Custom colour: open the standard picker.
            using (var dlg = new ColorDialog { FullOpen = true, AnyColor = true, Color = Theme.Accent })
            {
                // Cancelling the dialog leaves the theme untouched and raises nothing.
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
                Color c = dlg.Color;
                Themes.ToHsl(c, out float hh, out float ss, out float ll);
                // Clamp into sensible accent ranges so text stays legible.
                ss = Math.Max(ss, 0.35f);
                // Lightness is clamped to the range 0.38 to 0.62 and saturation has a floor of
                // 0.35. For example, a near-black colour with L=0.1 and S=0.2 becomes L=0.38,
                // S=0.35 with its hue kept.
                ll = Math.Max(0.38f, Math.Min(0.62f, ll));
                c = Themes.FromHsl(hh, ss, ll);
                // The custom accent is stored under the id "personalizada" together with its hex,
                // and OnPaint tests that id to mark the custom swatch as selected.
                Themes.Apply("personalizada", Themes.BaseId, Themes.ToHex(c), true, true);
                Applied?.Invoke();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            using (var br = new SolidBrush(Theme.Bg)) g.FillRectangle(br, ClientRectangle);

            // The active accent resolved from id and custom hex. It supplies the label text and
            // the colours of the custom swatch when that swatch is active.
            var pre = Themes.CurrentAccent(Themes.AccentId, Themes.CustomHex);

            Theme.Text(g, "COR DE DESTAQUE", Theme.Tiny, Theme.Faint, new Rectangle(0, 0, Width, Theme.S(18)),
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, pre.Name, Theme.SmallBold, Theme.Accent2, new Rectangle(0, 0, Width, Theme.S(18)),
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter);

            for (int i = 0; i < Count; i++)
            {
                var r = SwatchRect(i);
                bool isCustom = i >= Themes.Accents.Count;
                bool selected = isCustom ? Themes.AccentId == "personalizada" : Themes.Accents[i].Id == Themes.AccentId;
                bool hover = i == _hoverSwatch;
                // Hovered swatches grow by about 2 scaled pixels on every side.
                float grow = hover ? Theme.Sf(2f) : 0f;
                var rr = RectangleF.Inflate(r, grow, grow);

                Color a, b;
                if (isCustom)
                {
                    // When no custom colour is active, these fixed greys are used only for the
                    // hover glow, because the swatch itself is drawn as a colour wheel.
                    a = Themes.AccentId == "personalizada" ? pre.A : Color.FromArgb(70, 80, 100);
                    b = Themes.AccentId == "personalizada" ? pre.B : Color.FromArgb(150, 160, 180);
                }
                else { a = Themes.Accents[i].A; b = Themes.Accents[i].B; }

                // The glow alpha for a selected swatch rises from 30 at _pop=0 to 140 at _pop=1. A
                // swatch that is only hovered uses a fixed 60.
                if (selected || hover) Theme.Glow(g, new PointF(rr.X + rr.Width / 2f, rr.Y + rr.Height / 2f), rr.Width * .95f, a, selected ? (int)(110 * Anim.EaseOutCubic(_pop) + 30) : 60);

                if (isCustom && Themes.AccentId != "personalizada")
                {
                    // Colour-wheel look for "choose any colour".
                    float start = -90f;
                    float sweep = 360f / 6;
                    // Six 60° slices start at the top (-90°). Each slice is 0.6° wider than its
                    // step so that no seam shows between neighbours.
                    var seg = new[] { "#FF4D4D", "#FFB020", "#F5E04B", "#34D399", "#3B82F6", "#A855F7" };
                    for (int k = 0; k < 6; k++)
                    {
                        using (var br = new SolidBrush(Theme.Hex(seg[k])))
                            g.FillPie(br, rr.X, rr.Y, rr.Width, rr.Height, start + k * sweep, sweep + .6f);
                    }
                    using (var br = new SolidBrush(Theme.A(Color.Black, 70)))
                        g.FillEllipse(br, RectangleF.Inflate(rr, -rr.Width * .30f, -rr.Height * .30f));
                    var arrows = RectangleF.Inflate(rr, -rr.Width * .34f, -rr.Height * .34f);
                    using (var pen = new Pen(Color.White, Theme.Sf(2.2f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        g.DrawLine(pen, arrows.X + arrows.Width / 2f, arrows.Y, arrows.X + arrows.Width / 2f, arrows.Bottom);
                        g.DrawLine(pen, arrows.X, arrows.Y + arrows.Height / 2f, arrows.Right, arrows.Y + arrows.Height / 2f);
                    }
                }
                else
                {
                    // The gradient rectangle is one pixel larger than the ellipse so that its
                    // colour does not wrap at the edges.
                    using (var lb = new LinearGradientBrush(RectangleF.Inflate(rr, 1, 1), a, b, 45f)) g.FillEllipse(lb, rr);
                    // Inner highlight for a glassy swatch.
                    using (var lb = new LinearGradientBrush(new RectangleF(rr.X, rr.Y - 1, rr.Width, rr.Height / 2 + 2), Color.FromArgb(70, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical))
                        g.FillEllipse(lb, new RectangleF(rr.X + rr.Width * .12f, rr.Y + rr.Height * .05f, rr.Width * .76f, rr.Height * .5f));
                }

                if (selected)
                {
                    float eased = Anim.EaseOutCubic(_pop);
                    using (var pen = new Pen(Theme.Fore, Theme.Sf(2f)))
                        g.DrawEllipse(pen, RectangleF.Inflate(rr, Theme.Sf(4f) + (1 - eased) * Theme.Sf(6f), Theme.Sf(4f) + (1 - eased) * Theme.Sf(6f)));
                    // Check mark centred on the swatch.
                    if (!isCustom) Icons.Draw(g, "check", RectangleF.Inflate(rr, -rr.Width * .26f, -rr.Height * .26f), Color.White, 1.3f);
                }
            }

            // The hover label is drawn after the whole row so that it sits on top of the
            // neighbouring swatches.
            if (_hoverSwatch >= 0)
            {
                string nm = _hoverSwatch < Themes.Accents.Count ? Themes.Accents[_hoverSwatch].Name : "Escolher qualquer cor";
                var rr = SwatchRect(_hoverSwatch);
                int w = Theme.Measure(nm, Theme.Small, int.MaxValue).Width + Theme.S(16);
                // The label is centred under the swatch, then clamped to the range 0 to Width-w so
                // it never leaves the control.
                int x = Math.Max(0, Math.Min(Width - w, rr.X + rr.Width / 2 - w / 2));
                var box = new RectangleF(x, rr.Bottom + Theme.S(8), w, Theme.S(22));
                Theme.FillRound(g, Theme.Card2, box, Theme.S(6));
                Theme.DrawRound(g, Theme.BorderHi, box, Theme.S(6), 1f);
                Theme.Text(g, nm, Theme.Small, Theme.Fore, Rectangle.Round(box), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            // ---- base / background presets --------------------------------
            Theme.Text(g, "FUNDO", Theme.Tiny, Theme.Faint, new Rectangle(0, Theme.S(106), Width, Theme.S(18)),
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            for (int i = 0; i < 3; i++)
            {
                var b = Themes.Bases[i];
                var r = BaseRect(i);
                bool sel = b.Id == Themes.BaseId;
                // The card highlight strength is 1 when selected, 0.6 when hovered, and 0
                // otherwise.
                Theme.DrawCard(g, r, Theme.S(12), sel ? Theme.Accent2 : Theme.Accent, sel ? 1f : (i == _hoverBase ? 0.6f : 0f));

                // mini preview of a window using this palette
                var mini = new Rectangle(r.X + Theme.S(10), r.Y + Theme.S(10), r.Width - Theme.S(20), Theme.S(62));
                // Each card maps the mock-up's colour keys through its own base preset rather than
                // the active one, so all three palettes appear side by side. The accent colours
                // still come from the current theme.
                DrawMini(g, mini, id => Themes.Preview(b.Id, id), false);

                // The name is narrower than the description so that it stops before the check dot
                // at r.Right - S(28).
                Theme.Text(g, b.Name, Theme.SmallBold2, sel ? Theme.Fore : Theme.Dim, new Rectangle(r.X + Theme.S(12), mini.Bottom + Theme.S(8), r.Width - Theme.S(40), Theme.S(20)),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                Theme.Text(g, b.Desc, Theme.Small, Theme.Faint, new Rectangle(r.X + Theme.S(12), mini.Bottom + Theme.S(28), r.Width - Theme.S(20), Theme.S(18)),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

                if (sel)
                {
                    var dot = new RectangleF(r.Right - Theme.S(28), mini.Bottom + Theme.S(10), Theme.S(16), Theme.S(16));
                    Theme.FillRound(g, Theme.Accent, dot, dot.Width / 2f);
                    Icons.Draw(g, "check", RectangleF.Inflate(dot, -Theme.S(3), -Theme.S(3)), Color.White, 1.4f);
                }
            }

            // Full-size preview beneath.
            Theme.Text(g, "PRÉVIA", Theme.Tiny, Theme.Faint, new Rectangle(0, Theme.S(270), Width, Theme.S(18)),
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            var pr = PreviewRect;
            Theme.FillRound(g, Theme.Bg, pr, Theme.S(14));
            // A null map makes DrawMini use the active theme's palette.
            DrawMini(g, pr, null, true);
            Theme.DrawRound(g, Theme.Border, pr, Theme.S(14), 1f);
        }

        /// <summary>
        /// Builds a rounded path, fills it and disposes it. DrawR does the same with an outline.
        /// </summary>
        private static void FillR(Graphics g, Brush b, RectangleF r, float rad)
        {
            using (var p = Theme.Round(r, rad)) g.FillPath(b, p);
        }

        private static void DrawR(Graphics g, Pen pen, RectangleF r, float rad)
        {
            using (var p = Theme.Round(r, rad)) g.DrawPath(pen, p);
        }

        /// <summary>Paints a small application mock-up using the supplied palette.</summary>
        private static void DrawMini(Graphics g, Rectangle r, Func<string, Color> map, bool big)
        {
            // Colours that come from map are keyed by design hex strings and translated into a
            // palette. Accent, Good and Warn colours are read straight from Theme, so they always
            // follow the active accent.
            map = map ?? (h => Themes.T(h));
            float rad = Theme.S(big ? 14 : 8);
            using (var clip = Theme.Round(r, rad))
            {
                // The graphics state is saved before clipping to the rounded frame and restored at
                // the end, so the caller's clip is unaffected.
                var st = g.Save();
                g.SetClip(clip, CombineMode.Intersect);
                // Background.
                using (var b = new SolidBrush(map("#04070E"))) g.FillRectangle(b, r);
                // Sidebar.
                int side = (int)(r.Width * (big ? .20f : .24f));
                using (var b = new SolidBrush(map("#050A15"))) g.FillRectangle(b, r.X, r.Y, side, r.Height);
                using (var pen = new Pen(map("#15233F"))) g.DrawLine(pen, r.X + side, r.Y, r.X + side, r.Bottom);
                // Logo.
                float u = big ? Theme.Sf(1f) : Theme.Sf(.45f);
                var logo = new RectangleF(r.X + 10 * u, r.Y + 10 * u, 18 * u, 18 * u);
                using (var lb = new LinearGradientBrush(RectangleF.Inflate(logo, 1, 1), Theme.Accent, Theme.Accent2, 45f)) FillR(g, lb, logo, 5 * u);
                if (big) Theme.Text(g, "CYLELIX", Theme.SmallBold, Theme.Fore, new Rectangle((int)(logo.Right + 6 * u), (int)logo.Y, side, (int)logo.Height), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                // Nav rows.
                float ny = r.Y + 40 * u;
                for (int i = 0; i < (big ? 7 : 5); i++)
                {
                    var pill = new RectangleF(r.X + 6 * u, ny, side - 12 * u, 14 * u);
                    // Row 1 is drawn as the selected navigation item, with an accent pill and a
                    // white text bar.
                    if (i == 1)
                    {
                        using (var lb = new LinearGradientBrush(RectangleF.Inflate(pill, 1, 1), Theme.Accent, Theme.AccentHover, 0f)) FillR(g, lb, pill, 4 * u);
                    }
                    // Bar widths vary by row through (i*37%30)/100. Rows 0 to 4 give fractions of
                    // 0.50, 0.57, 0.64, 0.71 and 0.78 of the pill width.
                    using (var b = new SolidBrush(i == 1 ? Color.White : map("#4E6290"))) g.FillRectangle(b, pill.X + 6 * u, pill.Y + 5.5f * u, pill.Width * (0.5f + (i * 37 % 30) / 100f), 3 * u);
                    ny += 19 * u;
                }
                // Hero banner.
                float hx = r.X + side + 12 * u, hw = r.Right - hx - 12 * u;
                var hero = new RectangleF(hx, r.Y + 12 * u, hw, 44 * u);
                using (var lb = new LinearGradientBrush(RectangleF.Inflate(hero, 1, 1), map("#0E1A32"), map("#0A1324"), 0f)) FillR(g, lb, hero, 6 * u);
                Theme.Glow(g, new PointF(hero.Right - 30 * u, hero.Y + hero.Height / 2), 34 * u, Theme.Accent, 70);
                using (var b = new SolidBrush(map("#F2F6FF"))) g.FillRectangle(b, hero.X + 10 * u, hero.Y + 13 * u, hw * .32f, 6 * u);
                using (var b = new SolidBrush(map("#8EA2C9"))) g.FillRectangle(b, hero.X + 10 * u, hero.Y + 26 * u, hw * .50f, 3.5f * u);
                var btn = new RectangleF(hero.Right - 42 * u, hero.Y + 8 * u, 28 * u, 28 * u);
                using (var lb = new LinearGradientBrush(RectangleF.Inflate(btn, 1, 1), Theme.Accent, Theme.Accent2, 45f)) FillR(g, lb, btn, 7 * u);
                // Tiles.
                float ty = hero.Bottom + 10 * u, tw = (hw - 16 * u) / 3f, th = big ? 64 * u : (r.Bottom - ty - 6 * u);
                Color[] tones = { Theme.Accent, Theme.Good, Theme.Warn };
                for (int i = 0; i < 3; i++)
                {
                    var t = new RectangleF(hx + i * (tw + 8 * u), ty, tw, th);
                    // Each tile's fill and border are tinted toward its tone, 10% and 35%
                    // respectively, by Theme.Mix.
                    using (var lb = new LinearGradientBrush(RectangleF.Inflate(t, 1, 1), Theme.Mix(map("#0E1A32"), tones[i], 0.10), map("#0A1324"), 90f)) FillR(g, lb, t, 6 * u);
                    using (var pen = new Pen(Theme.Mix(map("#15233F"), tones[i], 0.35))) DrawR(g, pen, t, 6 * u);
                    if (big)
                    {
                        var box = new RectangleF(t.X + 8 * u, t.Y + 8 * u, 16 * u, 16 * u);
                        Theme.FillRound(g, Theme.A(tones[i], 60), box, 4 * u);
                        using (var b = new SolidBrush(map("#F2F6FF"))) g.FillRectangle(b, t.X + 8 * u, t.Y + 30 * u, tw * .45f, 7 * u);
                        var bar = new RectangleF(t.X + 8 * u, t.Bottom - 16 * u, tw - 16 * u, 8 * u);
                        using (var lb = new LinearGradientBrush(RectangleF.Inflate(bar, 1, 1), Theme.Accent, Theme.Accent2, 0f)) FillR(g, lb, bar, 4 * u);
                    }
                }
                // A couple of rows when big.
                if (big)
                {
                    float qy = ty + th + 10 * u;
                    // At most two setting rows are drawn, and only while a 26u-high row still fits
                    // above the bottom edge.
                    for (int i = 0; i < 2 && qy + 26 * u < r.Bottom; i++, qy += 30 * u)
                    {
                        var row = new RectangleF(hx, qy, hw, 24 * u);
                        using (var b = new SolidBrush(map("#0A1324"))) FillR(g, b, row, 5 * u);
                        using (var b = new SolidBrush(map("#8EA2C9"))) g.FillRectangle(b, row.X + 10 * u, row.Y + 10 * u, hw * .4f, 4 * u);
                        // A switch, on for the first row.
                        var sw = new RectangleF(row.Right - 34 * u, row.Y + 6 * u, 24 * u, 12 * u);
                        using (var lb = new LinearGradientBrush(RectangleF.Inflate(sw, 1, 1), i == 0 ? Theme.Accent : map("#1A2B50"), i == 0 ? Theme.Accent2 : map("#1A2B50"), 0f)) FillR(g, lb, sw, 6 * u);
                        // The knob sits at the right end for the first row, shown as on, and at
                        // the left end for the second row.
                        using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, i == 0 ? sw.Right - 11 * u : sw.X + 1 * u, sw.Y + 1 * u, 10 * u, 10 * u);
                    }
                }
                // Restoring here also removes the rounded clip before the path is disposed.
                g.Restore(st);
            }
        }
    }
}
