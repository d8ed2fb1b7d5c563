/*
 * Draws named line icons with GDI+ by mapping a 24-unit design grid onto the target rectangle, so
 * every glyph is written in the same coordinates whatever size it ends up. Draw saves the graphics
 * state, applies a translate and a scale, and builds one rounded pen and one brush in the given
 * colour. It then picks the glyph by name and draws it with small local helpers that turn flat
 * coordinate lists into lines, polygons, circles, arcs, rounded boxes and closed paths. Pts pairs
 * up those coordinate lists, and RoundRect builds the outline that boxes use. The saved state is
 * restored at the end, so the caller's transform and smoothing are left as they were.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Cylelix.UI
{
    /// <summary>Ícones de traço desenhados em vetor, pelo nome. Nome desconhecido vira o ícone "info".</summary>
    public static class Icons
    {
        /// <summary>
        /// A null name or a rectangle with zero or negative width or height draws nothing. Any
        /// other name without its own case draws the info glyph. weight multiplies the base stroke
        /// of 1.9 grid units, and the pen width is scaled by the same transform as the glyph.
        /// </summary>
        public static void Draw(Graphics g, string glyph, RectangleF r, Color c, float weight = 1f)
        {
            // Returns before Save, so on this path there is no state that needs restoring.
            if (glyph == null || r.Width <= 0 || r.Height <= 0) return;
            // Must come before any transform or smoothing change, because the Restore at the end
            // rolls back exactly what was changed after this point.
            GraphicsState st = g.Save();
            // Every glyph is drawn on a 24x24 grid centred in r; the pen scales with it.
            float s = Math.Min(r.Width, r.Height) / 24f;
            // Centres the square grid inside a rectangle that may not be square. For r = (0, 0,
            // 48, 32), s = 32/24 ≈ 1.33, so the grid spans 32 units: it is shifted 8 units to the
            // right and not shifted down.
            g.TranslateTransform(r.X + (r.Width - 24 * s) / 2, r.Y + (r.Height - 24 * s) / 2);
            // The scale applies to the glyph points before the translation, so a grid point (x, y)
            // lands at (x·s + offset). The offset is therefore in the caller's units, not in grid
            // units.
            g.ScaleTransform(s, s);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Round caps and joins give every open line end and corner the same rounded finish.
            // One pen and one brush serve every helper below, and both are disposed when the glyph
            // is done.
            using (var p = new Pen(c, 1.9f * weight) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (var b = new SolidBrush(c))
            {
                // Helpers take flat x,y lists such as (x0, y0, x1, y1, …). L draws an open
                // polyline through the points, and Poly draws the same points with the last one
                // joined back to the first.
                void L(params float[] v) { g.DrawLines(p, Pts(v)); }
                void Poly(params float[] v) { g.DrawPolygon(p, Pts(v)); }
                // O and Dot take a centre and a radius and convert them to the bounding box GDI+
                // expects; O strokes the circle and Dot fills it.
                void O(float x, float y, float rad) { g.DrawEllipse(p, x - rad, y - rad, rad * 2, rad * 2); }
                void Dot(float x, float y, float rad) { g.FillEllipse(b, x - rad, y - rad, rad * 2, rad * 2); }
                // Angles are in degrees, measured clockwise from the positive x axis because y
                // grows downward. So 270 points straight up.
                void Arc(float x, float y, float rad, float start, float sweep) { g.DrawArc(p, x - rad, y - rad, rad * 2, rad * 2, start, sweep); }
                // The rounded path is disposed right after it is stroked.
                void Box(float x, float y, float w, float h, float rad) { using (var gp = RoundRect(x, y, w, h, rad)) g.DrawPath(p, gp); }
                // Closes the last figure and disposes the path. A path passed here must not be
                // used afterwards, and an outline that has to stay open is drawn with g.DrawPath
                // directly instead.
                void Path(GraphicsPath gp, bool fill = false) { gp.CloseFigure(); if (fill) g.FillPath(b, gp); else g.DrawPath(p, gp); gp.Dispose(); }
                // A four-pointed sparkle: each Bézier runs between two neighbouring tips, and both
                // control points sit at k = 0.18·rad from the centre. This pinches the sides
                // inward; for rad = 8, k = 1.44.
                void Star(float x, float y, float rad)
                {
                    var gp = new GraphicsPath();
                    float k = rad * 0.18f;
                    gp.AddBezier(x, y - rad, x + k, y - k, x + k, y - k, x + rad, y);
                    gp.AddBezier(x + rad, y, x + k, y + k, x + k, y + k, x, y + rad);
                    gp.AddBezier(x, y + rad, x - k, y + k, x - k, y + k, x - rad, y);
                    gp.AddBezier(x - rad, y, x - k, y - k, x - k, y - k, x, y - rad);
                    Path(gp);
                }
                GraphicsPath P() { return new GraphicsPath(); }
                // Names are matched exactly and are case-sensitive. Several cases share one
                // drawing by stacking their labels.
                switch (glyph)
                {
                    case "bolt": Poly(13, 2, 4, 14, 11.5f, 14, 10.5f, 22, 20, 10, 12.5f, 10); break;
                    case "camera": Box(2, 7, 20, 13.5f, 2.5f); L(8, 7, 9.5f, 4, 14.5f, 4, 16, 7); O(12, 13.5f, 3.5f); break;
                    case "chart": L(3, 3, 3, 21, 21, 21); L(7, 16, 11, 11, 14.5f, 14, 20, 7); break;
                    case "chat": Box(3, 4, 18, 13, 3); L(8, 17, 7, 21, 12.5f, 17); break;
                    case "check": L(5, 12.5f, 10, 17.5f, 19, 7); break;
                    // chip and cpu share the body and pins; the check at the end of the case fills
                    // the core for cpu and outlines it for chip.
                    case "chip":
                    case "cpu":
                        Box(6, 6, 12, 12, 1.5f);
                        // Two pins on each side, at 9.5 and 14.5. Each pin runs from the body edge
                        // at 6 or 18 out to 2.5 or 21.5.
                        foreach (float i in new[] { 9.5f, 14.5f }) { L(i, 2.5f, i, 6); L(i, 18, i, 21.5f); L(2.5f, i, 6, i); L(18, i, 21.5f, i); }
                        if (glyph == "cpu") g.FillRectangle(b, 9.5f, 9.5f, 5, 5); else Box(9.5f, 9.5f, 5, 5, 0.8f);
                        break;
                    case "clock": O(12, 12, 9.5f); L(12, 7, 12, 12, 15.5f, 14); break;
                    case "copy": Box(8, 8, 13, 13, 2); L(16, 5, 16, 3, 3, 3, 3, 16, 5, 16); break;
                    case "dashboard": Box(3, 3, 8, 10, 1.5f); Box(13, 3, 8, 6, 1.5f); Box(13, 11, 8, 10, 1.5f); Box(3, 15, 8, 6, 1.5f); break;
                    case "disk": Box(2, 13, 20, 8, 2); L(2.5f, 13, 5.5f, 5, 18.5f, 5, 21.5f, 13); Dot(17.5f, 17, 1.2f); break;
                    case "download": L(12, 3, 12, 15); L(7, 10, 12, 15, 17, 10); L(4, 16, 4, 20, 20, 20, 20, 16); break;
                    case "folder": Poly(3, 5, 9.5f, 5, 11.5f, 8, 21, 8, 21, 19, 3, 19); break;
                    case "gamepad": Box(2, 7, 20, 11, 5.5f); L(7, 10.5f, 7, 14.5f); L(5, 12.5f, 9, 12.5f); Dot(15.5f, 11.3f, 1.2f); Dot(18, 13.7f, 1.2f); break;
                    case "gauge": Arc(12, 14, 9, 150, 240); L(12, 14, 16.5f, 9.5f); Dot(12, 14, 1.6f); break;
                    case "gear":
                    {
                        // Eight teeth of four points each give 32 points, stored as 64 floats in
                        // x,y order.
                        var pts = new float[64];
                        for (int i = 0; i < 8; i++)
                        {
                            // Each tooth has its base corners at ±16° from the tooth centre on
                            // radius 7, and its tip corners at ±8° on radius 9.5.
                            float[] ang = { -16, -8, 8, 16 }, rad = { 7, 9.5f, 9.5f, 7 };
                            for (int j = 0; j < 4; j++)
                            {
                                // For example, the second tooth (i = 1) starts at 45 − 16 = 29°,
                                // which gives the point (12 + 7·cos 29°, 12 + 7·sin 29°) ≈ (18.1,
                                // 15.4).
                                double a = (i * 45 + ang[j]) * Math.PI / 180;
                                pts[(i * 4 + j) * 2] = 12 + rad[j] * (float)Math.Cos(a);
                                pts[(i * 4 + j) * 2 + 1] = 12 + rad[j] * (float)Math.Sin(a);
                            }
                        }
                        // Poly closes the outline from the last tooth back to the first, and the
                        // circle adds the hub.
                        Poly(pts); O(12, 12, 3); break;
                    }
                    case "gpu": Box(2.5f, 6, 19, 11, 1.5f); O(10, 11.5f, 3); L(16, 9.5f, 16, 13.5f); L(7, 17, 7, 19.5f, 14, 19.5f, 14, 17); break;
                    case "grid": Box(3, 3, 7.5f, 7.5f, 1.5f); Box(13.5f, 3, 7.5f, 7.5f, 1.5f); Box(3, 13.5f, 7.5f, 7.5f, 1.5f); Box(13.5f, 13.5f, 7.5f, 7.5f, 1.5f); break;
                    case "heart":
                    {
                        var gp = P();
                        // Four Béziers run from the bottom tip (12, 20.5) up the left lobe to the
                        // notch at (12, 7), then over the right lobe and back down to the tip.
                        gp.AddBezier(12, 20.5f, 3, 14.5f, 1, 9, 4.5f, 5.5f);
                        gp.AddBezier(4.5f, 5.5f, 7.5f, 2.7f, 10.8f, 4.2f, 12, 7);
                        gp.AddBezier(12, 7, 13.2f, 4.2f, 16.5f, 2.7f, 19.5f, 5.5f);
                        gp.AddBezier(19.5f, 5.5f, 23, 9, 21, 14.5f, 12, 20.5f);
                        Path(gp); break;
                    }
                    case "key": O(7.5f, 15.5f, 4.5f); L(10.7f, 12.3f, 20.5f, 2.5f); L(17, 6, 19.5f, 8.5f); L(14.5f, 8.5f, 16.5f, 10.5f); break;
                    case "lock":
                    {
                        Box(4, 10.5f, 16, 11, 2);
                        var gp = P();
                        // The shackle is a straight side, a top half-circle from 180° sweeping
                        // 180°, and a second straight side.
                        gp.AddLine(7.5f, 10.5f, 7.5f, 7); gp.AddArc(7.5f, 2.5f, 9, 9, 180, 180); gp.AddLine(16.5f, 7, 16.5f, 10.5f);
                        // Drawn with DrawPath rather than Path, because Path would close the
                        // figure with a line across the bottom of the shackle.
                        g.DrawPath(p, gp); gp.Dispose();
                        Dot(12, 15, 1.4f); L(12, 15, 12, 18); break;
                    }
                    case "memory":
                    case "ram":
                        Box(2, 6.5f, 20, 10.5f, 1.5f);
                        foreach (float x in new[] { 5, 10.5f, 16 }) g.FillRectangle(b, x, 9.5f, 3, 4.5f);
                        foreach (float x in new[] { 6, 10, 14, 18 }) L(x, 17, x, 20);
                        break;
                    case "monitor":
                    case "hz": Box(2, 3.5f, 20, 13.5f, 2); L(12, 17, 12, 21); L(8, 21, 16, 21); break;
                    case "mouse": Box(6, 2.5f, 12, 19, 6); L(12, 6.5f, 12, 10); break;
                    case "palette": O(12, 12, 9.5f); Dot(7.5f, 10.5f, 1.4f); Dot(10, 6.8f, 1.4f); Dot(14.5f, 6.8f, 1.4f); Dot(17, 10.5f, 1.4f); O(14.5f, 16, 2); break;
                    case "pie": O(12, 12, 9.5f); L(12, 2.5f, 12, 12, 21.5f, 12); break;
                    case "play": Poly(7, 4.5f, 19.5f, 12, 7, 19.5f); break;
                    // The arc starts at 300° and sweeps 300°, ending at 600° = 240°. This leaves a
                    // 60° gap centred on 270°, straight up, where the stem line goes.
                    case "power": Arc(12, 13, 8.5f, 300, 300); L(12, 2.5f, 12, 11); break;
                    case "refresh":
                    // The arc runs from 330° to 630° = 270°, so the gap is at the top right. The
                    // arrowhead drawn next sits at the top end of the arc.
                    case "restart": Arc(12, 12, 8.5f, 330, 300); L(9, 0.8f, 12.5f, 3.5f, 9, 6.2f); break;
                    case "rocket":
                    {
                        var gp = P();
                        gp.AddBezier(12, 2, 16, 5, 16.5f, 10, 15.5f, 15.5f);
                        gp.AddLine(15.5f, 15.5f, 8.5f, 15.5f);
                        gp.AddBezier(8.5f, 15.5f, 7.5f, 10, 8, 5, 12, 2);
                        Path(gp);
                        // Fins are open polylines on each side of the body, mirrored about x = 12.
                        L(8.3f, 11.5f, 5, 15, 5, 18.5f, 8.7f, 15.5f); L(15.7f, 11.5f, 19, 15, 19, 18.5f, 15.3f, 15.5f);
                        O(12, 9, 1.8f); L(10.5f, 18.5f, 12, 21.5f, 13.5f, 18.5f); break;
                    }
                    case "search": O(10.5f, 10.5f, 6.5f); L(15.2f, 15.2f, 21, 21); break;
                    case "settings2": Arc(16, 8, 5, 345, 300); L(17.3f, 3.2f, 17.2f, 6.8f, 20.8f, 6.7f); L(12.5f, 11.5f, 4.5f, 19.5f); break;
                    case "shield":
                    {
                        var gp = P();
                        gp.AddLine(12, 2.5f, 20, 5.5f); gp.AddLine(20, 5.5f, 20, 11);
                        gp.AddBezier(20, 11, 20, 16, 16.5f, 19.5f, 12, 21.5f);
                        gp.AddBezier(12, 21.5f, 7.5f, 19.5f, 4, 16, 4, 11);
                        gp.AddLine(4, 11, 4, 5.5f);
                        Path(gp); break;
                    }
                    case "sliders":
                        L(3, 6, 7, 6); O(9.5f, 6, 2.5f); L(12, 6, 21, 6);
                        L(3, 12, 13, 12); O(15.5f, 12, 2.5f); L(18, 12, 21, 12);
                        L(3, 18, 4.5f, 18); O(7, 18, 2.5f); L(9.5f, 18, 21, 18); break;
                    case "sparkles": Star(10, 13.5f, 8); Star(18.5f, 5.5f, 3.5f); break;
                    case "trash": L(3.5f, 6, 20.5f, 6); L(9, 6, 9, 3.5f, 15, 3.5f, 15, 6); L(5.5f, 6, 6.5f, 21, 17.5f, 21, 18.5f, 6); L(10, 10, 10, 17); L(14, 10, 14, 17); break;
                    case "undo":
                    {
                        L(8.5f, 4, 4, 8.5f, 8.5f, 13);
                        var gp = P();
                        // The arc's box is 8.5 to 19.5 on both axes, so its centre is (14, 14) and
                        // its radius is 5.5. Starting at 270° and sweeping 180° draws the right
                        // half, from (14, 8.5) down to (14, 19.5), which meets both straight
                        // lines.
                        gp.AddLine(4.5f, 8.5f, 14, 8.5f); gp.AddArc(8.5f, 8.5f, 11, 11, 270, 180); gp.AddLine(14, 19.5f, 8, 19.5f);
                        // Left open so that no line is drawn back from the bottom stroke to the
                        // start.
                        g.DrawPath(p, gp); gp.Dispose(); break;
                    }
                    case "user": O(12, 8, 4.2f); Arc(12, 21, 8, 180, 180); break;
                    case "warning": Poly(12, 3, 22, 20.5f, 2, 20.5f); L(12, 9.5f, 12, 14); Dot(12, 17.3f, 1.2f); break;
                    // Three arcs centred on the dot, each from 225° sweeping 90°, so each one is
                    // centred straight up.
                    case "wifi": Arc(12, 20.5f, 5, 225, 90); Arc(12, 20.5f, 10, 225, 90); Arc(12, 20.5f, 15, 225, 90); Dot(12, 20.5f, 1.5f); break;
                    case "windows":
                        // Four 8.25-unit squares with a 1.5-unit gap: the first ends at 3 + 8.25 =
                        // 11.25, and the second starts at 12.75.
                        foreach (float x in new[] { 3, 12.75f }) foreach (float y in new[] { 3, 12.75f }) g.FillRectangle(b, x, y, 8.25f, 8.25f);
                        break;
                    case "thermo":
                    {
                        var gp = P();
                        // The bulb is centred at (12, 17.5) with radius 4. It starts at 308.7°,
                        // near (14.5, 14.4), and sweeps 282.6° to 231.3°, near (9.5, 14.4). Those
                        // are the two points where the stem lines join it.
                        gp.AddArc(8, 13.5f, 8, 8, 308.7f, 282.6f);
                        gp.AddLine(9.5f, 14.4f, 9.5f, 5); gp.AddArc(9.5f, 2.5f, 5, 5, 180, 180); gp.AddLine(14.5f, 5, 14.5f, 14.4f);
                        Path(gp); Dot(12, 17.5f, 2); L(12, 17.5f, 12, 9); break;
                    }
                    case "info":
                    // Both the explicit info name and every unmatched name fall here.
                    default: O(12, 12, 9.5f); L(12, 11, 12, 16.5f); Dot(12, 7.8f, 1.3f); break;
                }
            }
            // Undoes the translate, scale and smoothing set above.
            g.Restore(st);
        }

        /// <summary>
        /// Pairs consecutive values into points. With an odd count the last value is dropped: 5
        /// values give 2 points.
        /// </summary>
        static PointF[] Pts(float[] v)
        {
            var pts = new PointF[v.Length / 2];
            for (int i = 0; i < pts.Length; i++) pts[i] = new PointF(v[i * 2], v[i * 2 + 1]);
            return pts;
        }

        /// <summary>
        /// Builds the outline clockwise from the top-left corner. GraphicsPath joins each arc to
        /// the next with a straight edge, and CloseFigure adds the last edge up the left side.
        /// </summary>
        static GraphicsPath RoundRect(float x, float y, float w, float h, float rad)
        {
            var gp = new GraphicsPath();
            // Clamps the corner diameter to the shorter side. For the mouse glyph, Box(6, 2.5, 12,
            // 19, 6) gives d = min(12, 12) = 12, so the short ends become full half-circles.
            float d = Math.Min(rad * 2, Math.Min(w, h));
            gp.AddArc(x, y, d, d, 180, 90);
            gp.AddArc(x + w - d, y, d, d, 270, 90);
            gp.AddArc(x + w - d, y + h - d, d, d, 0, 90);
            gp.AddArc(x, y + h - d, d, d, 90, 90);
            gp.CloseFigure();
            return gp;
        }
    }
}
