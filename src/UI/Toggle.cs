using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cylelix.UI
{
    /// <summary>
    /// Interruptor liga/desliga. O clique só pede a troca (Toggled com o estado pedido); quem
    /// escuta decide e escreve Checked, que não dispara Toggled.
    /// </summary>
    public class Toggle : NControl
    {
        bool _checked, _busy;
        float _k, _spin;
        public event Action<bool> Toggled;

        public Toggle()
        {
            Size = new Size(Theme.S(50), Theme.S(28));
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Set from code it only moves the knob: handlers write it back inside Toggled, which would
        /// otherwise recurse.
        /// </summary>
        public bool Checked
        {
            get { return _checked; }
            set { if (_checked == value) return; _checked = value; Kick(); Invalidate(); }
        }

        /// <summary>While busy the switch spins and ignores clicks.</summary>
        public bool Busy
        {
            get { return _busy; }
            set { _busy = value; Cursor = value ? Cursors.WaitCursor : Cursors.Hand; Kick(); Invalidate(); }
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (!Enabled || _busy) return;
            Toggled?.Invoke(!_checked);
        }

        protected override bool StepMore(float dt)
        {
            float to = _checked ? 1f : 0f;
            _k = Anim.Approach(_k, to, dt, 16f);
            if (_busy) _spin = (_spin + dt * 360f) % 360f;
            return _k != to || (_busy && Anim.OnScreen(this));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Color on = Enabled && !_busy ? Theme.Accent : Theme.Faint;
            Theme.FillRound(g, Theme.Mix(Theme.Mix(Theme.Track, on, _k), Color.White, 0.06 * HoverT), r, r.Height / 2);
            Theme.DrawRound(g, Theme.Mix(Theme.BorderHi, Theme.Accent2, Math.Max(_k, 0.6f * HoverT)), r, r.Height / 2, 1f);
            // The knob travels from the left inset to the right one as _k goes 0 -> 1.
            float d = Height - Theme.Sf(6);
            var knob = new RectangleF(Theme.Sf(3) + (Width - Theme.Sf(6) - d) * _k, Theme.Sf(3), d, d);
            using (var b = new SolidBrush(Theme.Mix(Theme.Dim, Color.White, _k))) g.FillEllipse(b, knob);
            if (_busy)
                using (var p = new Pen(Theme.Accent2, Theme.Sf(2)))
                    g.DrawArc(p, RectangleF.Inflate(knob, -Theme.Sf(3), -Theme.Sf(3)), _spin, 100);
        }
    }
}
