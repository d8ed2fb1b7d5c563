using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Cylelix.UI
{
    /// <summary>
    /// Teste da taxa do mouse: conta quantas vezes por segundo o Windows entrega o movimento do
    /// mouse enquanto ele se move sobre o cartão, e mostra em Hz (125, 250, 500, 1000...).
    /// </summary>
    public class MouseHzTest : NControl, IAutoHeight
    {
        readonly Queue<double> _moves = new Queue<double>();
        readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        Point _last;
        double _lastAt = -1;
        float _rate, _shown, _peak;

        public MouseHzTest() { Cursor = Cursors.Cross; }

        public int HeightFor(int width) { return Theme.S(172); }

        /// <summary>
        /// Moves are counted over the last half second. A pause over 0.1 s starts a new window, so
        /// a slow start does not pull the rate down; a move event without a new position is ignored.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.Location == _last) return;
            _last = e.Location;
            double now = _clock.Elapsed.TotalSeconds;
            if (now - _lastAt > 0.1) _moves.Clear();
            _lastAt = now;
            _moves.Enqueue(now);
            while (_moves.Peek() < now - 0.5) _moves.Dequeue();
            double span = now - _moves.Peek();
            // A window shorter than 0.1 s is too short to mean anything yet.
            if (span >= 0.1)
            {
                _rate = (float)((_moves.Count - 1) / span);
                _peak = Math.Max(_peak, _rate);
            }
            Kick();
        }

        /// <summary>Clicking clears the result to measure again (before and after a tweak).</summary>
        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            _moves.Clear(); _rate = 0; _shown = 0; _peak = 0;
            Kick();
        }

        protected override bool StepMore(float dt)
        {
            // The live number falls back to zero once the mouse has stopped for 0.3 s.
            bool moving = _clock.Elapsed.TotalSeconds - _lastAt < 0.3;
            float to = moving ? _rate : 0f;
            _shown = Anim.Approach(_shown, to, dt, 10f);
            return moving || _shown != to;
        }

        static string Class(float hz)
        {
            if (hz >= 1600) return "acima de 1000 Hz (mouse de alta taxa)";
            if (hz >= 700) return "1000 Hz: o máximo da maioria dos mouses gamer";
            if (hz >= 350) return "500 Hz: bom para jogar";
            if (hz >= 180) return "250 Hz: dá para melhorar no software do mouse";
            return "125 Hz: taxa de mouse comum de escritório";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Smooth(g);
            int pad = Theme.S(22);
            var r = new RectangleF(0, 0, Width - 1, Height - 1);
            Theme.DrawCard(g, r, Theme.S(14), Theme.Accent2, Math.Max(HoverT, Math.Min(1f, _shown / 1000f)));
            Theme.IconTile(g, new RectangleF(pad, pad, Theme.S(40), Theme.S(40)), "mouse", Theme.Accent2, 0.3f + 0.5f * HoverT);
            int tx = pad + Theme.S(54), tw = Width - tx - pad - Theme.S(200);
            Theme.Text(g, "Teste a taxa do seu mouse", Theme.H2, Theme.Fore, new Rectangle(tx, pad - Theme.S(2), tw, Theme.S(24)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, "Mova o mouse rápido, em círculos, aqui dentro. Meça antes e depois dos ajustes; clique para zerar.", Theme.Small, Theme.Dim,
                new Rectangle(tx, pad + Theme.S(24), tw, Theme.S(40)), TextFormatFlags.WordBreak);

            // número ao vivo e o pico à direita
            var num = new Rectangle(Width - pad - Theme.S(190), pad - Theme.S(6), Theme.S(190), Theme.S(48));
            Theme.Text(g, ((int)Math.Round(_shown)) + " Hz", Theme.Big, _shown > 1 ? Theme.Accent2 : Theme.Faint, num, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            Theme.Text(g, _peak > 0 ? "pico: " + (int)Math.Round(_peak) + " Hz" : "aguardando movimento", Theme.Small, Theme.Dim,
                new Rectangle(num.X, num.Bottom, num.Width, Theme.S(18)), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);

            // barra de 0 a 1000 Hz com as marcas das taxas comuns
            var bar = new RectangleF(pad, Height - pad - Theme.S(36), Width - pad * 2, Theme.S(8));
            Theme.FillRound(g, Theme.Track, bar, bar.Height / 2);
            float k = Math.Min(1f, _shown / 1000f);
            if (k > 0.005f) Theme.FillRoundGradient(g, new RectangleF(bar.X, bar.Y, Math.Max(bar.Height, bar.Width * k), bar.Height), bar.Height / 2, Theme.Accent, Theme.Accent2, 0);
            foreach (int hz in new[] { 125, 250, 500, 1000 })
            {
                float x = bar.X + bar.Width * hz / 1000f;
                using (var p = new Pen(Theme.Faint)) g.DrawLine(p, x, bar.Y - Theme.S(3), x, bar.Bottom + Theme.S(3));
                Theme.Text(g, hz.ToString(), Theme.Tiny, Theme.Faint, new Rectangle((int)x - Theme.S(30), (int)bar.Bottom + Theme.S(4), Theme.S(30), Theme.S(14)), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
            if (_peak > 0)
                Theme.Text(g, "Seu mouse: " + Class(_peak), Theme.SmallBold2, Theme.Fore, new Rectangle(pad, (int)bar.Y - Theme.S(26), (int)bar.Width, Theme.S(18)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }
}
