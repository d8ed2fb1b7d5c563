/*
 * Two score-comparison panels driven by the same `Gpu` list in `GpuData.All`. `GpuCompare` splits
 * its width into a left panel (two brand-grouped picker menus and a two-bar duel) and a right
 * panel (a large signed percentage and a verdict sentence). `GpuRanking` draws the top of the list
 * plus the neighbourhood around A and B, and shows dotted separators where indexes skip. In both
 * controls, percentages are relative to A. `SetPair` must supply both cards before `GpuCompare`
 * draws anything beyond its frames. `SetPair` also restarts the 0-to-1 progress `_t`, which
 * `StepMore` advances and `OnPaint` eases to grow the bars and the number.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI.Pages
{
    /// <summary>
    /// Placa A vs Placa B: dois pickers e um duelo de barras horizontais.
    /// </summary>
    public class GpuCompare : NControl, IAutoHeight
    {
        /// <summary>
        /// Both buttons start with empty text; `SetPair` fills in the card names.
        /// </summary>
        readonly NButton _pickA = new NButton("", "gpu", ButtonKind.Secondary);
        readonly NButton _pickB = new NButton("", "gpu", ButtonKind.Secondary);

        /// <summary>
        /// A is the baseline: every percentage and the verdict's diff divide by `A.Score`.
        /// </summary>
        public Gpu A, B;
        /// <summary>
        /// When set, "(a sua)" is added to A's button and the verdict says "que a sua" instead of
        /// "que a".
        /// </summary>
        public bool AIsMine;
        /// <summary>
        /// Animation progress. It starts at 1, so nothing is mid-animation before the first
        /// `SetPair`.
        /// </summary>
        float _t = 1f;

        public event Action Changed;

        public GpuCompare() {
            Controls.Add(_pickA);
            Controls.Add(_pickB);
            // Choosing a new A passes false, which clears the "your card" flag. Choosing a new B
            // keeps the current flag.
            _pickA.Click += (s, e) => Pick(_pickA, g => SetPair(g, B, false));
            _pickB.Click += (s, e) => Pick(_pickB, g => SetPair(A, g, AIsMine));
        }

        /// <summary>
        /// Both arguments are dereferenced for `Short`, so neither may be null.
        /// </summary>
        public void SetPair(Gpu a, Gpu b, bool aIsMine = false) {
            A = a; B = b; AIsMine = aIsMine;
            _pickA.Text = a.Short + (aIsMine ? "  (a sua)" : "");
            _pickB.Text = b.Short;
            // Resetting progress to 0 makes the bars and the big number grow again from zero for
            // the new pair.
            _t = 0f;
            Kick();
            // `Changed` fires before layout and repaint, and A and B already hold the new pair.
            Changed?.Invoke();
            PerformLayout();
            Invalidate();
        }

        /// <summary>
        /// Returns true while more frames are needed, meaning `_t` is still below 1.
        /// </summary>
        protected override bool StepMore(float dt) {
            _t = Anim.Approach(_t, 1f, dt, 4f);
            return _t < 1f;
        }

        /// <summary>
        /// A fresh menu is built on every click. Cards are grouped under the fixed brands NVIDIA,
        /// AMD and Intel; a card whose `Brand` matches none of these is not offered. The current A
        /// and B appear checked in the menu.
        /// </summary>
        void Pick(Control anchor, Action<Gpu> chosen) {
            var menu = new ContextMenuStrip
            {
                Renderer = new DarkMenuRenderer(), ShowImageMargin = false, Font = Theme.Body
            };
            foreach (var brand in new[] { "NVIDIA", "AMD", "Intel" }) {
                var group = new ToolStripMenuItem(brand) { ForeColor = Theme.Fore };
                foreach (var g in GpuData.All.Where(x => x.Brand == brand)) {
                    var it = new ToolStripMenuItem(g.Short) { ForeColor = Theme.Fore, Checked = g == A || g == B };
                    it.Click += (s, e) => chosen(g);
                    group.DropDownItems.Add(it);
                }
                if (group.DropDown is ToolStripDropDownMenu dd) {
                    dd.ShowImageMargin = false;
                    // Width 0 leaves the submenu width free, while its height is capped at S(560)
                    // so a long brand list scrolls.
                    dd.MaximumSize = new Size(0, Theme.S(560));
                }
                menu.Items.Add(group);
            }
            // Disposal is queued with `BeginInvoke`, so it runs after the current event handling
            // instead of inside the menu's own `Closed` callback.
            menu.Closed += (s, e) => BeginInvoke(new Action(menu.Dispose));
            // The menu opens just under the anchor button, S(4) below its bottom edge.
            menu.Show(anchor, new Point(0, anchor.Height + Theme.S(4)));
        }

        /// <summary>
        /// The height is fixed and ignores width.
        /// </summary>
        public int HeightFor(int width) {
            return Theme.S(196);
        }

        /// <summary>
        /// Split marks the boundary between the panels: 52% of the width, so a width of 1000 gives
        /// 520.
        /// </summary>
        int Split {
            get {
                return (int)(Width * 0.52f);
            }
        }

        protected override void OnLayout(LayoutEventArgs e) {
            if (_pickA == null) {
                base.OnLayout(e);
                return;
            }
            int pad = Theme.S(22), h = Theme.S(42);
            int gap = Theme.S(12);
            // The two pickers share the left panel minus padding on both sides and one gap. At a
            // scale where S(n) is n, (520 − 44 − 12) / 2 = 232 each.
            int w = (Split - pad * 2 - gap) / 2;
            _pickA.SetBounds(pad, Theme.S(54), w, h);
            _pickB.SetBounds(pad + w + gap, Theme.S(54), w, h);
            base.OnLayout(e);
        }

        /// <summary>
        /// The same font is measured and then drawn, so the sentence can start right after the
        /// number.
        /// </summary>
        static readonly Font BigFont = BrandFonts.Get(BrandFonts.Archivo, 40f, FontStyle.Regular);

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            Theme.Smooth(g);

            // divisória
            Theme.HudFrame(g, new RectangleF(0, 0, Split - Theme.S(8), Height - 1), Theme.S(16), Theme.Accent, 0, true);
            // The right frame starts S(8) past Split and the left frame ends S(8) before it, which
            // leaves a S(16) gutter.
            Theme.HudFrame(g, new RectangleF(Split + Theme.S(8), 0, Width - Split - Theme.S(9), Height - 1),
                Theme.S(16), Theme.Accent, 0, true);

            // With no pair, only the two frames are shown.
            if (A == null || B == null)
                return;

            int pad = Theme.S(22);
            Theme.Text(g, "Escolha as placas", Theme.H1, Theme.Fore,
                new Rectangle(pad, Theme.S(18), Split, Theme.S(26)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            float t = Anim.EaseOutCubic(_t);
            // The higher of the two scores fills the whole track, so the stronger card's bar
            // reaches full width.
            int max = Math.Max(A.Score, B.Score);

            var rows = new[] { Tuple.Create(A, Theme.Accent), Tuple.Create(B, Theme.Gold) };
            // Bars start after a S(120) name column and stop S(56) short of the left frame's edge,
            // leaving room for the percentage.
            int barX = pad + Theme.S(120), barW = Split - Theme.S(8) - barX - pad - Theme.S(56);
            for (int i = 0; i < 2; i++) {
                // The two rows start at S(116) and sit S(30) apart.
                int y = Theme.S(116) + i * Theme.S(30);
                var gpu = rows[i].Item1;
                Color c = rows[i].Item2;

                Theme.Text(g, gpu.Short, Theme.Small, Theme.Fore,
                    new Rectangle(pad, y - Theme.S(4), Theme.S(118), Theme.S(20)),
                    TextFormatFlags.EndEllipsis);

                RectangleF track = new RectangleF(barX, y + Theme.S(2), barW, Theme.S(9));
                Theme.FillRound(g, Theme.Track, track, track.Height / 2);
                // The width scales by score over max and by the eased progress. Score 80, max 100,
                // track 200, t 0.5 gives 80. The floor of track height keeps a visible dot at t =
                // 0.
                float fw = Math.Max(track.Height, track.Width * gpu.Score / max * t);
                RectangleF fill = new RectangleF(track.X, track.Y, fw, track.Height);
                // The glow sits on the bar's moving tip.
                Theme.Glow(g, new PointF(fill.Right - Theme.S(4), fill.Y + fill.Height / 2), Theme.S(16), c, 110);
                Theme.FillRoundGradient(g, fill, track.Height / 2, Theme.Mix(c, Theme.Bg, 0.2), Theme.Mix(c, Color.White, 0.2), 0);

                // A's row reads 100% and B's row reads its score as a share of A's.
                int pct = (int)Math.Round(gpu.Score * 100.0 / A.Score);
                Theme.Text(g, pct + "%", Theme.Small, Theme.Dim,
                    new Rectangle(barX + barW, y - Theme.S(4), Theme.S(52), Theme.S(20)),
                    TextFormatFlags.Right);
            }

            // Veredito
            double diff = (B.Score - A.Score) * 100.0 / A.Score;   // B em relação à A
            // The verdict column begins S(36) past the panel split.
            int vx = Split + Theme.S(36);
            int vw = Width - vx - pad;
            // The sign comes from the full diff and the magnitude from the animated diff. diff −20
            // at t 0.5 gives "−10%". The sign is the Unicode minus, not a hyphen.
            string big = (diff >= 0 ? "+" : "−") + Math.Abs(Math.Round(diff * t)).ToString("0") + "%";
            // A slower B gets the bad colour tinted slightly toward gold.
            Color cBig = diff >= 0 ? Theme.Gold : Theme.Mix(Theme.Bad, Theme.Gold, 0.2);
            Theme.Glow(g, new PointF(vx + Theme.S(80), Height / 2f), Theme.S(110), cBig, 60);

            // The width is measured without limit, so the number never wraps.
            int bigW = Theme.Measure(big, BigFont, int.MaxValue).Width;
            Theme.Text(g, big, BigFont, cBig,
                new Rectangle(vx, 0, bigW + Theme.S(10), Height), TextFormatFlags.VerticalCenter);

            string mine = AIsMine ? ("que a sua " + A.Short) : ("que a " + A.Short);
            // Under 3% either way counts as a tie. When B is slower, the sentence prints how much
            // slower B is, the big number's own figure: diff -20 prints 20.
            string txt;
            // The tie test uses the unrounded diff, so diff 2.9 prints a tie while the big number
            // ends at "+3%".
            if (Math.Abs(diff) < 3)
                txt = "A " + B.Short + " e a " + A.Short + " ficam praticamente empatadas em jogos.";
            else if (diff > 0)
                txt = string.Format("A {0} roda em média {1:0}% mais rápido {2} em jogos a 1080p e 1440p.",
                    B.Short, Math.Round(diff), mine);
            else
                txt = string.Format("A {0} roda em média {1:0}% mais devagar {2}.",
                    B.Short, Math.Round(-diff), mine);
            // The sentence column starts S(20) after the measured number.
            int textX = vx + bigW + Theme.S(20);
            Theme.Text(g, txt, Theme.Body, Theme.Fore,
                new Rectangle(textX, Theme.S(40), Width - textX - pad, Height - Theme.S(80)),
                TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);

            // The footnote sits along the bottom of the verdict panel.
            Theme.Text(g, "Média aproximada de testes em vários jogos, sem ray tracing.",
                Theme.Small, Theme.Faint,
                new Rectangle(vx, Height - Theme.S(36), vw, Theme.S(18)),
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Ranking: mostra a placa do usuário realçada em meio às vizinhas.
    /// </summary>
    public class GpuRanking : NControl, IAutoHeight
    {
        /// <summary>
        /// A is highlighted in the accent colour and B in gold. Percentages are relative to A.
        /// </summary>
        public Gpu A, B;

        int RowH {
            get {
                return Theme.S(30);
            }
        }

        /// <summary>
        /// Indexes 0 to 3 are always included, plus up to two neighbours on each side of A and B.
        /// The `SortedSet` sorts the indexes and drops duplicates. With A at 10, the result is 0,
        /// 1, 2, 3, 8, 9, 10, 11, 12.
        /// </summary>
        List<int> VisibleRows() {
            var all = GpuData.All;
            var set = new SortedSet<int> { 0, 1, 2, 3 };
            foreach (var g in new[] { A, B }) {
                if (g == null)
                    continue;
                int i = all.IndexOf(g);
                for (int k = i - 2; k <= i + 2; k++)
                    if (k >= 0 && k < all.Count)
                        set.Add(k);
            }
            return set.ToList();
        }

        public int HeightFor(int width) {
            var rows = VisibleRows();
            // Each break in the index sequence costs one extra row for the "···" marker. The
            // example above has one break, giving 9 + 1 = 10 rows.
            int gaps = 0;
            for (int i = 1; i < rows.Count; i++)
                if (rows[i] != rows[i - 1] + 1)
                    gaps++;
            return Theme.S(78) + (rows.Count + gaps) * RowH + Theme.S(18);
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            Theme.Smooth(g);
            Theme.HudFrame(g, new RectangleF(0, 0, Width - 1, Height - 1), Theme.S(16), Theme.Accent, 0, true);

            int pad = Theme.S(22);
            Theme.Text(g, "Ranking das placas", Theme.H1, Theme.Fore,
                new Rectangle(pad, Theme.S(18), Width, Theme.S(26)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            var all = GpuData.All;
            // The rank is the list index plus one, so the order of `GpuData.All` is the ranking
            // order.
            string sub = A != null
                ? string.Format("A {0} está em {1}º lugar entre {2} placas.", A.Short, all.IndexOf(A) + 1, all.Count)
                : "";
            Theme.Text(g, sub, Theme.Small, Theme.Dim, new Rectangle(pad, Theme.S(44), Width, Theme.S(18)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            int top = Theme.S(72);
            // The first entry's score is the full-bar reference, so every bar is a share of the
            // top card.
            int maxScore = all[0].Score;
            int nameW = Theme.S(220);
            // The bar starts after a S(44) rank column and the name column.
            int barX = pad + Theme.S(44) + nameW;
            int barW = Width - barX - pad - Theme.S(70);

            int prevIdx = -1;
            foreach (int i in VisibleRows()) {
                // This matches the break counting in `HeightFor`, so the painted rows fill exactly
                // the measured height.
                if (prevIdx >= 0 && i != prevIdx + 1) {
                    Theme.Text(g, "···", Theme.H2, Theme.Faint,
                        new Rectangle(pad + Theme.S(6), top, Theme.S(40), RowH), TextFormatFlags.VerticalCenter);
                    top += RowH;
                }
                prevIdx = i;

                Gpu gpu = all[i];
                bool mine = gpu == A, other = gpu == B;
                int y = top;
                RectangleF row = new RectangleF(pad - Theme.S(8), y + Theme.S(2), Width - pad * 2 + Theme.S(16), RowH - Theme.S(4));
                // Rows that are neither A nor B get a muted mix of the accent colour and the track
                // colour.
                Color c = mine ? Theme.Accent : other ? Theme.Gold : Theme.Mix(Theme.Accent, Theme.Track, 0.55);

                if (mine || other) {
                    Theme.FillRound(g, Theme.A(c, 30), row, Theme.S(8));
                    Theme.DrawRound(g, Theme.A(c, 200), row, Theme.S(8), Theme.Sf(1.4f));
                }

                Theme.Text(g, (i + 1).ToString(), Theme.Small, Theme.Faint,
                    new Rectangle(pad + Theme.S(4), y, Theme.S(36), RowH), TextFormatFlags.VerticalCenter);
                Theme.Text(g, gpu.Name, mine || other ? Theme.SmallBold2 : Theme.Body, Theme.Fore,
                    new Rectangle(pad + Theme.S(44), y, nameW, RowH), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

                RectangleF track = new RectangleF(barX, y + RowH / 2f - Theme.Sf(4), barW, Theme.Sf(8));
                Theme.FillRound(g, Theme.Track, track, track.Height / 2);
                RectangleF fill = new RectangleF(track.X, track.Y,
                    Math.Max(track.Height, track.Width * gpu.Score / maxScore), track.Height);
                Theme.FillRoundGradient(g, fill, track.Height / 2, Theme.Mix(c, Theme.Bg, 0.15), Theme.Mix(c, Color.White, mine || other ? 0.2 : 0), 0);

                // With A set, each card shows its score as a percentage of A's. Without A, the raw
                // score is shown.
                string pct = A != null ? (Math.Round(gpu.Score * 100.0 / A.Score) + "%") : gpu.Score.ToString();
                Theme.Text(g, pct, Theme.Small, mine || other ? Theme.Fore : Theme.Dim,
                    new Rectangle(barX + barW, y, Theme.S(64), RowH), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);

                top += RowH;
            }
        }
    }
}
