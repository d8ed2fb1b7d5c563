/*
 * Renders a fixed backdrop into one cached bitmap the size of Host's client area, and lets any
 * control inside Host paint the matching slice of it. Image rebuilds the bitmap only when the
 * client size or Themes.Version changes, and Invalidate drops it so the next Paint renders it
 * again. Paint maps the control's origin through screen coordinates into Host's client space,
 * copies the overlapping pixels, and falls back to a solid fill when Host is unset, has no usable
 * size or handles, or throws.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Cylelix.UI
{
    /// <summary>
    /// Fixed backdrop of the window: aurora mesh + stars, rendered into a Bitmap and drawn
    /// over the client area of the host. Controls inside the host paint the matching part of it.
    /// </summary>
    public static class Backdrop
    {
        /// <summary>Host control whose client area the backdrop covers.</summary>
        public static Control Host;

        private static Bitmap _bmp;
        private static int _ver = -1;
        private static Size _size;
        /// <summary>
        /// Only used in Paint, to skip SourceCopy compositing under Mono.
        /// </summary>
        private static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;

        private static Bitmap Image()
        {
            Size sz = Host.ClientSize;
            // A zero-sized client area (for example a minimized host) yields null, and Paint then
            // falls back to a solid fill.
            if (sz.Width < 1 || sz.Height < 1) return null;
            // The cache is reused only when the bitmap exists and both the size and the theme
            // version still match.
            if (_bmp != null && _size == sz && _ver == Themes.Version) return _bmp;
            // The old bitmap is disposed before it is replaced, so callers must not hold the
            // returned bitmap across calls.
            _bmp?.Dispose();
            _bmp = Render(sz.Width, sz.Height);
            _size = sz;
            _ver = Themes.Version;
            return _bmp;
        }

        public static void Invalidate() { _bmp?.Dispose(); _bmp = null; }

        // ---- pixel rendering ----
        private static Bitmap Render(int w, int h)
        {
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var fill = new SolidBrush(Theme.Bg)) g.FillRectangle(fill, 0, 0, w, h);
                // Blob radii scale with the longer side. For 1200x800, m is 1200, so the first
                // blob has radius 744.
                float m = Math.Max(w, h);

                if (Theme.Lum)
                {
                    RenderLum(g, w, h, m);
                }
                else
                {
                    // Obsidian: aurora mesh + stars
                    float dim = Theme.Sober ? 0.42f : 1f;
                    // With Sober on, dim is 0.42, so this alpha becomes (int)(78*0.42) = 32.
                    Blob(g, new PointF(w * 0.92f, h * 0.02f), m * 0.62f, Theme.Accent, (int)(78 * dim));
                    Blob(g, new PointF(w * 0.10f, h * 0.55f), m * 0.45f, Theme.Accent2, (int)(30 * dim));
                    // Sober drops this third blob entirely, and when it is drawn its alpha of 44
                    // ignores dim.
                    if (!Theme.Sober)
                        Blob(g, new PointF(w * 0.62f, h * 1.02f), m * 0.50f, Theme.Mix(Theme.Accent, Theme.Violet, 0.5), 44);
                    Blob(g, new PointF(w * 0.30f, h * 0.05f), m * 0.28f, Theme.Accent2, (int)(20 * dim));

                    // sparse stars (deterministic, no per-frame flicker)
                    float step = Theme.Sf(22);
                    // Stars sit on a grid of spacing step, starting half a step in. Their alpha
                    // fades with normalized distance from the top-right blob centre: at the centre
                    // a is 1 and al is 24, and from a distance of 0.833 onward a is 0 and al is 6.
                    // Sober halves both values.
                    for (float sy = step / 2; sy < h; sy += step)
                        for (float sx = step / 2; sx < w; sx += step)
                        {
                            float dist = (float)Math.Sqrt(Math.Pow((sx - w * 0.92f) / w, 2) + Math.Pow((sy - h * 0.02f) / h, 2));
                            float a = 1f - Math.Min(1f, dist * 1.2f);
                            int al = (int)((6 + 18 * a) * (Theme.Sober ? 0.5f : 1f));
                            using (var b = new SolidBrush(Theme.A(Theme.Ice, al)))
                                g.FillRectangle(b, sx, sy, Theme.Sf(1.2f), Theme.Sf(1.2f));
                        }
                    FadeBottom(g, w, h); // no hard junction with the bottom bar
                }
            }
            return bmp;
        }

        private static void RenderLum(Graphics g, int w, int h, float m)
        {
            Blob(g, new PointF(w * 0.55f, -h * 0.25f), m * 0.50f, Theme.Accent, 70);
        }

        /// <summary>Fade of the lower half toward the base color: there is no hard seam with the bottom bar.</summary>
        private static void FadeBottom(Graphics g, int w, int h)
        {
            // The gradient rectangle starts one pixel above the filled area and is two pixels
            // taller, so the transparent start sits just above the fill. For h=801 the brush spans
            // y 399 with height 403, while the fill covers y 400 with height 401.
            using (var fd = new LinearGradientBrush(new Rectangle(0, h / 2 - 1, w, h - h / 2 + 2), Theme.A(Theme.Bg, 0), Theme.Bg, 90f))
            {
                // The lower half reaches full Bg at 92% of the gradient and holds it to the
                // bottom.
                fd.Blend = new Blend { Factors = new[] { 0f, .45f, .8f, 1f, 1f }, Positions = new[] { 0f, .40f, .70f, .92f, 1f } };
                g.FillRectangle(fd, 0, h / 2, w, h - h / 2);
            }
        }

        private static void Blob(Graphics g, PointF c, float r, Color col, int alpha)
        {
            using (var path = new GraphicsPath())
            {
                path.AddEllipse(c.X - r, c.Y - r, r * 2, r * 2);
                using (var b = new PathGradientBrush(path))
                {
                    b.CenterPoint = c;
                    b.CenterColor = Theme.A(col, alpha);
                    // The rim colour has alpha 0, so each blob fades from the centre alpha to
                    // fully transparent at radius r.
                    b.SurroundColors = new[] { Theme.A(col, 0) };
                    b.Blend = new Blend
                    {
                        // gradual falloff, no sharp ring
                        Factors = new[] { 0f, .08f, .25f, .55f, .82f, 1f },
                        Positions = new[] { 0f, .2f, .4f, .6f, .8f, 1f }
                    };
                    g.FillPath(b, path);
                }
            }
        }

        // ---- application to the target control ----
        // Only controls inside the Host get the backdrop; the rest get a solid fill.
        private static bool InsideHost(Control c)
        {
            if (Host == null) return false;
            // Walks up the parent chain and counts Host itself as inside.
            for (Control k = c; k != null; k = k.Parent)
                if (k == Host) return true;
            return false;
        }

        /// <summary>Paints on the Graphics of the control's PaintEventArgs with its coordinates.</summary>
        public static void Paint(Graphics g, Control c, Rectangle clip)
        {
            // An empty clip means the whole client rectangle is painted.
            if (clip.Width <= 0 || clip.Height <= 0) clip = c.ClientRectangle;
            Bitmap bmp = null;
            Point off = Point.Empty;
            try
            {
                // Both handles are needed for the screen-coordinate mapping, and any exception
                // here leads to the solid fallback.
                if (InsideHost(c) && c.IsHandleCreated && Host.IsHandleCreated)
                {
                    bmp = Image();
                    off = Host.PointToClient(c.PointToScreen(Point.Empty));
                }
            }
            catch { bmp = null; }

            // The fallback uses the control's BackColor only when it is fully opaque.
            if (bmp == null) { using (var b = new SolidBrush(c.BackColor.A == 255 ? c.BackColor : Theme.Bg)) g.FillRectangle(b, clip); return; }

            var scr = new Rectangle(clip.X + off.X, clip.Y + off.Y, clip.Width, clip.Height);
            var prevC = g.CompositingMode; var prevI = g.InterpolationMode; var prevP = g.PixelOffsetMode;
            // SourceCopy overwrites the destination pixels instead of blending them.
            if (!IsMono) g.CompositingMode = CompositingMode.SourceCopy; // the backdrop is opaque: no blend for free
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            // If the slice runs past the bitmap, the whole clip is first filled with Bg, then the
            // overlap is drawn on top. For example, with off (-10,0) and clip (0,0,50,20), scr
            // starts at x -10, and the overlap x 0..40 lands at destination x 10.
            if (scr.X < 0 || scr.Y < 0 || scr.Right > bmp.Width || scr.Bottom > bmp.Height)
                using (var b = new SolidBrush(Theme.Bg)) g.FillRectangle(b, clip);
            var inter = Rectangle.Intersect(scr, new Rectangle(0, 0, bmp.Width, bmp.Height));
            if (inter.Width > 0 && inter.Height > 0)
                g.DrawImage(bmp, new Rectangle(inter.X - off.X, inter.Y - off.Y, inter.Width, inter.Height), inter, GraphicsUnit.Pixel);
            // The Graphics belongs to the caller's paint event, so its modes are restored.
            g.CompositingMode = prevC; g.InterpolationMode = prevI; g.PixelOffsetMode = prevP;
        }
    }
}
