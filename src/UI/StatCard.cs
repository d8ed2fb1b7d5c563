/*
 * Dashboard tile with an icon, an upper-case label, a large value, an optional progress bar, a
 * sub-line and a full-width button at the bottom. Set shows fixed text, while SetNumber stores a
 * target number and a formatter so the displayed value eases toward it. StepMore advances the
 * entrance fade, the number and the bar on each step, and reports whether any is still moving.
 * OnPaint reads these eased fields, so the same values drive both the animation and the drawing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Cylelix.UI
{
    public class StatCard : NControl
    {
        public string Label, Sub = "", GlyphChar;
        public Color Color;
        public readonly NButton Button;
        /// <summary>
        /// A NaN _target means text mode, where OnPaint shows _text; otherwise it formats _shown
        /// with _fmt.
        /// </summary>
        string _text = "—"; double _target = double.NaN; float _shown; Func<double, string> _fmt;
        float? _progTarget; float _prog;
        /// <summary>
        /// Entrance progress from 0 to 1; it fades the value in and gates the no-animation shortcut
        /// in SetNumber.
        /// </summary>
        float _appear = 0;
        public StatCard(string label, string glyph, Color color, string button, Action onClick)
        {
            Label = label; GlyphChar = glyph; Color = color;
            Button = new NButton(button, null, ButtonKind.Primary) { Height = Theme.S(32) };
            Button.Click += (s, e) => onClick();
            // Keeps the card's hover look while the pointer is over its button.
            Button.MouseEnter += (s, e) => { Hover = true; Kick(); };
            Controls.Add(Button);
            Kick();
        }
        /// <summary>
        /// Clearing _target switches to text mode; the progress bar can still animate.
        /// </summary>
        public void Set(string value, string sub, int? progress = null) { _text = value; _target = double.NaN; Sub = sub; _progTarget = progress != null ? (float?)progress : null; Kick(); }
        public void SetNumber(double value, Func<double, string> fmt, string sub, int? progress = null)
        {
            // Uma diferença de décimos numa dezena nem se vê, mas faria o card inteiro animar por segundos;
            // se a diferença é pequena, o número fica parado
            bool tiny = !double.IsNaN(_target) && Math.Abs(value - _target) <= Math.Max(2, Math.Abs(_target) * 0.05);
            // Nem o número nem a barra mudaram: não redesenha (a atualização periódica passa os dois)
            bool same = !double.IsNaN(_target) && value == _target && sub == Sub && (progress != null) == (_progTarget != null) && (progress == null || progress == _progTarget);
            // Fields are stored before the same-value check returns, so a new formatter is kept
            // even when nothing redraws.
            _target = value; _fmt = fmt; Sub = sub; _progTarget = progress != null ? (float?)progress : null;
            if (same) return;
            // Example: with target 100, a new value of 104 gives 4 <= max(2, 5), so the number and
            // bar snap without animating, while 110 exceeds 5 and animates. Snapping waits until
            // the entrance has finished.
            if (tiny && _appear >= 1)
            {
                _shown = (float)value;
                _prog = progress ?? 0;
                Invalidate();
                return;
            }
            Kick();
        }
        protected override bool StepMore(float dt)
        {
            bool more = false;
            _appear = Anim.Approach(_appear, 1, dt, 4);
            more |= _appear < 1;
            // The number moves only in number mode; each result is compared with its target to
            // decide whether another step is needed.
            if (!double.IsNaN(_target)) { _shown = Anim.Approach(_shown, (float)_target, dt, 5); more |= _shown != (float)_target; }
            float t = _progTarget ?? 0; _prog = Anim.Approach(_prog, t, dt, 5); more |= _prog != t;
            return more;
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            // Button is assigned in the constructor body, so a layout pass before that finds it
            // null.
            if (Button == null) { base.OnLayout(e); return; }
            int m = Theme.S(14);
            Button.SetBounds(m, Height - m - Theme.S(32), Width - m * 2, Theme.S(32));
            base.OnLayout(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Smooth(g);
            var r = new RectangleF(0, 0, Width - 1, Height - 1);
            float rad = Theme.S(14);
            // Gradient background + colored glow (hover intensifies)
            if (Theme.Lum)
            {
                Theme.HudFrame(g, r, rad, Theme.Accent, HoverT, true);
            }
            else
            {
                using (var path = Theme.Round(r, rad))
                {
                    using (var lg = new LinearGradientBrush(RectangleF.Inflate(r, 0, 1),
                        Theme.Mix(Theme.Card2, Color, (Theme.Sober ? 0.03 : 0.10) + 0.06 * HoverT), Theme.Mix(Theme.Card, Theme.Bg, 0.2), LinearGradientMode.Vertical))
                        g.FillPath(lg, path);
                    var st = g.Save();
                    // The glow is clipped to the rounded shape, and the saved state is restored
                    // afterward so later drawing is not clipped.
                    g.SetClip(path, CombineMode.Intersect);
                    Theme.Glow(g, new PointF(Theme.S(40), Theme.S(40)), Theme.S(110), Color, (int)(45 + 35 * HoverT));
                    g.Restore(st);
                    using (var p = Theme.Sober ? new Pen(Theme.Mix(Theme.Border, Color, 0.18 + 0.50 * HoverT), 1f) : new Pen(Theme.A(Color, (int)(120 + 100 * HoverT)), 1.3f)) g.DrawPath(p, path);
                }
            }
            int pad = Theme.S(16);
            Theme.IconTile(g, new RectangleF(pad, pad + Theme.S(2), Theme.S(46), Theme.S(46)), GlyphChar, Color, 0.7f + 0.3f * HoverT, null);
            int tx = pad + Theme.S(58), rw = Width - tx - pad;
            Theme.Text(g, Label.ToUpperInvariant(), Theme.Tiny, Theme.Sober ? Theme.Dim : Theme.Mix(Color, Color.White, 0.3),
                new Rectangle(tx, pad - Theme.S(1), rw, Theme.S(16)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            string shown = double.IsNaN(_target) ? _text : _fmt(_shown);
            // The value's alpha follows _appear, so the number fades in.
            Theme.Text(g, shown, Theme.Huge, Theme.A(Theme.Fore, (int)(255 * _appear)),
                new Rectangle(tx - Theme.S(2), pad + Theme.S(12), rw, Theme.S(40)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            int subY = pad + Theme.S(54);
            if (_progTarget != null)
            {
                var track = new RectangleF(tx, subY, rw, Theme.Sf(5));
                Theme.FillRound(g, Theme.Track, track, track.Height / 2);
                // The fill is clamped to 100 percent and is never narrower than the track height,
                // so the rounded end stays visible; at a width of 200 and progress 40 the fill is
                // 80.
                float fw = Math.Max(track.Height, track.Width * Math.Min(100, _prog) / 100);
                var fr = new RectangleF(track.X, track.Y, fw, track.Height);
                Theme.FillRoundGradient(g, fr, track.Height / 2, Color, Theme.Mix(Color, Theme.Accent2, 0.6), 0);
                Theme.Glow(g, new PointF(fr.Right - track.Height / 2, fr.Y + track.Height / 2), Theme.S(9), Theme.Mix(Color, Color.White, 0.3), 130);
                // The sub-line moves down when the bar is shown.
                subY += Theme.S(10);
            }
            Theme.Text(g, Sub, Theme.Small, Theme.Dim, new Rectangle(tx, subY, rw, Theme.S(18)), TextFormatFlags.EndEllipsis);
        }
    }
}
