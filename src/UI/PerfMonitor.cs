/*
 * Keeps named series of samples for a live performance card and shows the selected series as a
 * 270° ring gauge and a smoothed, scrolling area chart. A tab strip switches the series, and a row
 * of stat cards sits along the bottom. Push appends samples, trims each series to the latest 61
 * and records _lastPush, which drives a short one-step slide of the chart. StepMore eases the ring
 * fill, the auto-scale maximum and the tab highlight toward their targets. OnPaint first lays out
 * the tabs, then draws the unchanging parts through the cached Layer, then draws the moving parts
 * on top every frame.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Cylelix.UI
{
    /// <summary>Monitor de desempenho ao vivo: gráfico em área com suavização, anel de uso do sistema com gradiente animado e cards de resumo.</summary>
    public class PerfMonitor : NControl, IAutoHeight, IAmbient
    {
        /// <summary>
        /// One metric. Max is the value drawn as full scale; with AutoScale it follows 1.25 times
        /// the largest held point, never below 1. Fmt formats the ring centre value and the axis
        /// labels, by default as a whole percent.
        /// </summary>
        public class Series
        {
            public string Name, Unit;
            public bool AutoScale;
            public readonly List<double> Points = new List<double>();
            public double Max = 100;
            public string Caption = "";
            public System.Func<double, string> Fmt = v => v.ToString("0") + "%";
        }

        public readonly List<Series> AllSeries = new List<Series>();
        public int Selected;
        public string Subtitle = "";
        /// <summary>
        /// One stat card per entry: Item1 is the large value text and Item2 the small label below
        /// it; StatIcons picks each card's icon by position.
        /// </summary>
        public List<System.Tuple<string, string>> Stats = new List<System.Tuple<string, string>>();
        public string[] StatIcons = new[] { "gauge", "cpu", "memory", "disk" };
        /// <summary>
        /// Push keeps Capacity + 1 points, which is 60 intervals across the chart. The extra point
        /// lets the oldest sample scroll out past the left edge under the clip.
        /// </summary>
        const int Capacity = 60;
        /// <summary>
        /// Seconds after a push during which the chart scrolls by one step.
        /// </summary>
        const float SlideTime = 0.45f;
        /// <summary>
        /// Rebuilt by LayoutTabs on every paint, in the same order as AllSeries.
        /// </summary>
        readonly List<Rectangle> _tabRects = new List<Rectangle>();
        readonly Layer _layer = new Layer();

        public PerfMonitor() { Cursor = Cursors.Default; }

        public int HeightFor(int width) { return Theme.S(346); }

        /// <summary>
        /// The seriesIndex must be valid, because the List indexer throws otherwise.
        /// </summary>
        public void Push(int seriesIndex, double v)
        {
            var s = AllSeries[seriesIndex];
            s.Points.Add(v);
            if (s.Points.Count > Capacity + 1) s.Points.RemoveAt(0);
            // Max is recomputed over all held points, so it can drop when an old peak is trimmed;
            // for example, a peak of 40 gives 50.
            if (s.AutoScale) s.Max = System.Math.Max(1, s.Points.Max() * 1.25);
            _lastPush = Anim.Now;
            // Hidden monitors still record samples but are only kicked when visible;
            // OnVisibleChanged kicks them again when they are shown.
            if (Visible) Kick();
        }

        protected override void OnVisibleChanged(System.EventArgs e) { base.OnVisibleChanged(e); Kick(); }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            Cursor = _tabRects.Any(r => r.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Clicking a tab selects it, using the rectangles from the last paint.
            for (int i = 0; i < _tabRects.Count; i++)
                if (_tabRects[i].Contains(e.Location)) { Selected = i; Kick(); }
            base.OnMouseClick(e);
        }

        /// <summary>
        /// Selected is clamped to the last series; the value is null when there are no series.
        /// </summary>
        Series Cur { get { return AllSeries.Count == 0 ? null : AllSeries[System.Math.Min(Selected, AllSeries.Count - 1)]; } }
        /// <summary>
        /// True for SlideTime seconds after the last Push, and only while Anim.Ambient is set.
        /// </summary>
        bool Sliding { get { return Anim.Ambient && Anim.Now - _lastPush < SlideTime; } }
        float _ring;
        /// <summary>
        /// Starting at -10 keeps the chart from sliding before the first push.
        /// </summary>
        float _lastPush = -10f;

        /// <summary>
        /// Eased chart scale; auto-scaling series use it for axis labels and point heights so
        /// rescaling is gradual.
        /// </summary>
        float _scaleMax = 100;

        protected override bool StepMore(float dt)
        {
            bool again = false;
            var s = Cur;
            if (s != null)
            {
                double last = s.Points.Count > 0 ? s.Points[s.Points.Count - 1] : 0;
                // Ring fill is last / Max clamped to 0..1; for example, 45 with Max 100 gives
                // 0.45. The 1e-9 floor avoids division by zero.
                float target = (float)System.Math.Max(0, System.Math.Min(1, last / System.Math.Max(1e-9, s.Max)));
                _ring = Anim.Approach(_ring, target, dt, 7f);
                _scaleMax = Anim.Approach(_scaleMax, (float)s.Max, dt, 6f);
                again |= _ring != target || _scaleMax != (float)s.Max;
            }
            // The tab pill eases toward the selected tab; this is skipped while the tabs do not
            // cover Selected, for example before the first paint.
            if (Selected < _tabRects.Count)
            {
                var t = _tabRects[Selected];
                _tabX = Anim.Approach(_tabX, t.X, dt, 14f);
                _tabW = Anim.Approach(_tabW, t.Width, dt, 14f);
                again |= _tabX != t.X || _tabW != t.Width;
            }
            // Stepping also continues while the chart is sliding and the control is on screen.
            return again || (Sliding && Anim.OnScreen(this));
        }

        int Pad { get { return Theme.S(22); } }
        int ChartTop { get { return Pad + Theme.S(58); } }
        int StatsH { get { return Theme.S(56); } }
        /// <summary>
        /// Vertical space between the header and the stat cards, shared by the ring and the chart.
        /// </summary>
        int AreaH { get { return Height - ChartTop - StatsH - Pad - Theme.S(14); } }

        RectangleF Ring
        {
            get
            {
                // The ring diameter follows the area height but is capped at 176 scaled px, and
                // the ring is centred vertically in the area.
                int d = System.Math.Min(AreaH + Theme.S(6), Theme.S(176));
                return new RectangleF(Pad + Theme.S(6), ChartTop + (AreaH - d) / 2f, d, d);
            }
        }
        int ChartLabelX { get { return (int)Ring.Right + Theme.S(30); } }

        /// <summary>
        /// The chart begins 46 px right of the label column, which leaves room for the
        /// right-aligned axis labels, and ends at the right padding.
        /// </summary>
        Rectangle Chart { get { return new Rectangle(ChartLabelX + Theme.S(46), ChartTop + Theme.S(6), Width - ChartLabelX - Theme.S(46) - Pad, AreaH - Theme.S(24)); } }

        /// <summary>
        /// Tabs are placed right to left from the right padding, each 26 px wider than its text
        /// with 4 px gaps. Insert(0) keeps index order equal to AllSeries order.
        /// </summary>
        void LayoutTabs()
        {
            _tabRects.Clear();
            int x = Width - Pad;
            for (int i = AllSeries.Count - 1; i >= 0; i--)
            {
                int tw = Theme.Measure(AllSeries[i].Name, Theme.SmallBold, int.MaxValue).Width + Theme.S(26);
                x -= tw; _tabRects.Insert(0, new Rectangle(x, Pad + Theme.S(4), tw, Theme.S(30))); x -= Theme.S(4);
            }
        }

        void PaintStatic(Graphics g)
        {
            // Draws only what stays the same between frames: the card, the header, the live
            // marker, the tab strip background, the ring track, the grid, the time labels and the
            // stat card backgrounds and icons.
            Theme.DrawCard(g, new RectangleF(0, 0, Width - 1, Height - 1), Theme.S(16), Theme.Accent, 0);
            int x = Pad, y = Pad;
            Theme.IconTile(g, new RectangleF(x, y, Theme.S(40), Theme.S(40)), "chart", Theme.Accent2, 0.55f);
            Theme.Text(g, TitleText, Theme.H1, Theme.Fore, new Rectangle(x + Theme.S(52), y, Width / 2, Theme.S(24)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, Subtitle, Theme.Small, Theme.Dim, new Rectangle(x + Theme.S(52), y + Theme.S(22), Width / 2, Theme.S(18)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            var pt = LivePoint;
            using (var d = new SolidBrush(Theme.Good)) g.FillEllipse(d, pt.X - Theme.S(3), pt.Y - Theme.S(3), Theme.S(6), Theme.S(6));
            Theme.Text(g, "AO VIVO", Theme.Tiny, Theme.Good, new Rectangle((int)pt.X + Theme.S(8), (int)pt.Y - Theme.S(9), Theme.S(60), Theme.S(18)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // tab-slider background
            if (_tabRects.Count > 0)
            {
                // The tabs sit in one row, so the union of the first and last tab covers the whole
                // strip.
                var all = Rectangle.Union(_tabRects.First(), _tabRects.Last());
                Theme.FillRound(g, Theme.A(Theme.Accent, 22), RectangleF.Inflate(all, Theme.S(4), Theme.S(3)), Theme.S(12));
            }
            // ring track & axes
            var ring = Ring; float th = Theme.Sf(13);
            using (var tp = new Pen(Theme.Track, th) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(tp, RectangleF.Inflate(ring, -th, -th), 135, 270);
            var ch = Chart;
            using (var gp = new Pen(Theme.A(Theme.BorderHi, 70)) { DashStyle = DashStyle.Dot })
                for (int i = 0; i <= 4; i++) { int yy = ch.Bottom - ch.Height * i / 4; g.DrawLine(gp, ch.Left, yy, ch.Right, yy); }
            Theme.Text(g, "60 s", Theme.Small, Theme.Faint, new Rectangle(ch.Left, ch.Bottom + Theme.S(6), Theme.S(60), Theme.S(16)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, "agora", Theme.Small, Theme.Faint, new Rectangle(ch.Right - Theme.S(60), ch.Bottom + Theme.S(6), Theme.S(60), Theme.S(16)), TextFormatFlags.Right);
            // stats cards
            if (Stats.Count > 0)
            {
                // Each card gets an equal share of the width after the gaps; at scale 1, a width
                // of 900 with 4 stats gives (900 - 44 - 36) / 4 = 205.
                int sy = Height - Pad - StatsH, gap = Theme.S(12), ow = (Width - Pad * 2 - gap * (Stats.Count - 1)) / Stats.Count;
                for (int i = 0; i < Stats.Count; i++)
                {
                    var r = new RectangleF(Pad + i * (ow + gap), sy, ow, StatsH);
                    Theme.FillRoundGradient(g, r, Theme.S(12), Theme.A(Theme.Accent, 28), Theme.A(Theme.Accent2, 8), 0);
                    Theme.DrawRound(g, Theme.Border, r, Theme.S(12), 1);
                    // Card icon colours blend from Accent to Accent2 across the cards; Max(1, ...)
                    // avoids division by zero when there is a single card.
                    var sc = Theme.Mix(Theme.Accent, Theme.Accent2, (float)i / System.Math.Max(1, Stats.Count - 1));
                    Theme.IconTile(g, new RectangleF(r.X + Theme.S(12), r.Y + (StatsH - Theme.S(34)) / 2f, Theme.S(34), Theme.S(34)),
                        i < StatIcons.Length ? StatIcons[i] : "info", sc, 0.3f);
                }
            }
        }

        string TitleText { get { return "Monitor de desempenho em tempo real"; } }
        /// <summary>
        /// The live dot sits just right of the measured title, so it follows the title's width.
        /// </summary>
        PointF LivePoint { get { return new PointF(Pad + Theme.S(52) + Theme.Measure(TitleText, Theme.H1, int.MaxValue).Width + Theme.S(10), Pad + Theme.S(12)); } }
        /// <summary>
        /// _tabInit makes the first paint snap the pill onto the selected tab instead of easing it
        /// in from zero.
        /// </summary>
        float _tabX, _tabW; bool _tabInit;

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Smooth(g);
            // Tabs are laid out before the layer and the pill use them, so the pill tracks the
            // current width and series names.
            LayoutTabs();
            // The key string joins the subtitle, the stat count and the series names; PaintStatic
            // is the callback that renders the cached content.
            _layer.Draw(g, Width, Height, Subtitle + "|" + Stats.Count + "|" + string.Join(",", AllSeries.Select(x => x.Name)), PaintStatic);
            int y = Pad;
            Theme.Glow(g, LivePoint, Theme.S(10), Theme.Good, 130);
            if (_tabRects.Count > 0)
            {
                var t = _tabRects[System.Math.Min(Selected, _tabRects.Count - 1)];
                if (!_tabInit) { _tabX = t.X; _tabW = t.Width; _tabInit = true; }
                var pill = new RectangleF(_tabX, y + Theme.S(4), _tabW, Theme.S(30));
                Theme.Glow(g, new PointF(pill.X + pill.Width / 2, pill.Y + pill.Height / 2), pill.Width * .75f, Theme.Accent, 70);
                Theme.FillRoundGradient(g, pill, Theme.S(10), Theme.Accent, Theme.Mix(Theme.Accent, Theme.Accent2, 0.55), 0);
                for (int i = 0; i < _tabRects.Count; i++) Theme.Text(g, AllSeries[i].Name, Theme.SmallBold, i == Selected ? Color.White : Theme.Dim, _tabRects[i], TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }            // ring
            var s = Cur; if (s == null) return;
            double last = s.Points.Count > 0 ? s.Points[s.Points.Count - 1] : 0;
            var ring = Ring; float d = ring.Width; float th = Theme.Sf(13);
            var arc = RectangleF.Inflate(ring, -th, -th);
            // The glow brightens with the fill, from alpha 30 to 85.
            Theme.Glow(g, new PointF(ring.X + d / 2, ring.Y + d / 2), d * .62f, Theme.Accent, (int)(30 + 55 * _ring));
            // The filled arc sweeps 270 * _ring degrees over the track; a nearly empty ring draws
            // no arc.
            if (_ring > .004f)
            {
                using (var track = new Pen(Theme.A(Theme.Accent2, 38), th * 2) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(track, arc, 135, 270 * _ring); // glow halo
                using (var grad = new LinearGradientBrush(RectangleF.Inflate(ring, 2, 2), Theme.Accent, Theme.Accent2, 0f))
                using (var pen = new Pen(grad, th) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(pen, arc, 135, 270 * _ring);
                // End angle of the filled arc in radians; _ring 0.5 gives 270°, the top of the
                // ring, where the white glow is drawn.
                double er = (135 + 270 * _ring) * System.Math.PI / 180;
                var ep = new PointF(arc.X + arc.Width / 2 + (float)(System.Math.Cos(er) * arc.Width / 2), arc.Y + arc.Height / 2 + (float)(System.Math.Sin(er) * arc.Height / 2));
                Theme.Glow(g, ep, th * 1.5f, Color.White, 160);
            }
            var rr = Rectangle.Round(ring);
            Theme.Text(g, s.Fmt(last), Theme.Big, Theme.Fore, new Rectangle(rr.X, rr.Y + rr.Height / 2 - Theme.S(26), rr.Width, Theme.S(36)), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            Theme.Text(g, s.Caption, Theme.Small, Theme.Dim, new Rectangle(rr.X, rr.Y + rr.Height / 2 + Theme.S(10), rr.Width, Theme.S(18)), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            // chart
            var ch = Chart;
            int lx = ChartLabelX;
            // Auto-scaling series use the eased _scaleMax so that labels and curve rescale
            // smoothly; fixed series use Max directly.
            double chartMax = s.AutoScale ? _scaleMax : s.Max;
            for (int i = 0; i <= 4; i++)
            {
                int yy = ch.Bottom - ch.Height * i / 4;
                Theme.Text(g, s.Fmt(chartMax * i / 4), Theme.Small, Theme.Faint, new Rectangle(lx - Theme.S(8), yy - Theme.S(9), Theme.S(50), Theme.S(18)), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
            int count = s.Points.Count;
            if (count >= 2)
            {
                // Points are spaced one chart step apart. With at = 0, right after a push, the
                // newest point sits one step right of ch.Right; it reaches ch.Right as at reaches
                // 1, while the oldest point scrolls out to the left.
                float sx = ch.Width / 59f;
                float at = Sliding ? Anim.EaseOutCubic(Anim.Clamp01((Anim.Now - _lastPush) / SlideTime)) : 1f;
                var pts = new PointF[count];
                for (int i = 0; i < count; i++)
                {
                    float nv = (float)System.Math.Max(0, System.Math.Min(1, s.Points[i] / System.Math.Max(1e-9, chartMax)));
                    pts[i] = new PointF(ch.Right + sx - sx * at - (count - 1 - i) * sx, ch.Bottom - nv * ch.Height);
                }
                // The clip extends 12 px above the chart so the curve and its glow near the top
                // are not cut off; it is restored before the live dot is drawn.
                var gs = g.Save(); g.SetClip(new Rectangle(ch.Left, ch.Top - Theme.S(12), ch.Width + 1, ch.Height + Theme.S(14)));
                using (var area = new GraphicsPath())
                {
                    area.AddCurve(pts, 0.35f);
                    // The filled area follows the curve, drops to the chart bottom, runs back to
                    // the first point's x and closes.
                    area.AddLine(pts[count - 1], new PointF(pts[count - 1].X, ch.Bottom));
                    area.AddLine(new PointF(pts[count - 1].X, ch.Bottom), new PointF(pts[0].X, ch.Bottom));
                    area.CloseFigure();
                    using (var fill = new LinearGradientBrush(new Rectangle(ch.X, ch.Y - 1, ch.Width, ch.Height + 2), Theme.A(Theme.Accent, 115), Theme.A(Theme.Accent, 0), LinearGradientMode.Vertical))
                        g.FillPath(fill, area);
                }
                using (var glow = new Pen(Theme.A(Theme.Accent2, 55), Theme.Sf(7)) { LineJoin = LineJoin.Round }) g.DrawCurve(glow, pts, 0.35f);
                using (var gradBrush = new LinearGradientBrush(new Rectangle(ch.X - 1, ch.Y, ch.Width + 2, ch.Height), Theme.Accent, Theme.Accent2, 0f))
                using (var gradPen = new Pen(gradBrush, Theme.Sf(2.4f)) { LineJoin = LineJoin.Round })
                    g.DrawCurve(gradPen, pts, 0.35f);
                g.Restore(gs);
                // live dot follows last point while sliding
                var lastP = pts[count - 1];
                var prev = pts[count - 2];
                // While the newest point is still right of ch.Right, the dot sits where the last
                // segment crosses ch.Right. With prev at Right - 5 and last at Right + 5, frac is
                // 0.5 and the dot is halfway along the segment. A near-zero segment width uses 1.
                float frac = lastP.X - prev.X < .5f ? 1 : Anim.Clamp01((ch.Right - prev.X) / (lastP.X - prev.X));
                var dot = new PointF(System.Math.Min(ch.Right, prev.X + (lastP.X - prev.X) * frac), prev.Y + (lastP.Y - prev.Y) * frac);
                Theme.Glow(g, dot, Theme.S(16), Theme.Accent2, 170);
                using (var dwh = new SolidBrush(Color.White)) g.FillEllipse(dwh, dot.X - Theme.S(4), dot.Y - Theme.S(4), Theme.S(8), Theme.S(8));
            }
            // card values (per-frame so they never go stale)
            if (Stats.Count > 0)
            {
                // Uses the same card geometry as PaintStatic, so the texts land inside the cached
                // card backgrounds.
                int sy = Height - Pad - StatsH, gap = Theme.S(12), ow = (Width - Pad * 2 - gap * (Stats.Count - 1)) / Stats.Count;
                for (int i = 0; i < Stats.Count; i++)
                {
                    int vx = Pad + i * (ow + gap);
                    Theme.Text(g, Stats[i].Item1, Theme.H1, Theme.Fore, new Rectangle(vx + Theme.S(56), sy + Theme.S(7), ow - Theme.S(62), Theme.S(24)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    Theme.Text(g, Stats[i].Item2, Theme.Small, Theme.Dim, new Rectangle(vx + Theme.S(56), sy + Theme.S(30), ow - Theme.S(62), Theme.S(18)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                }
            }
        }

        /// <summary>
        /// The cached layer is disposed along with the control.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) _layer.Dispose(); base.Dispose(disposing); }
    }
}
