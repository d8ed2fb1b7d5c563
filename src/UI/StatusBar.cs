/*
 * Shows what the app is doing as a line of text beside a coloured dot, with the version at the
 * right. Set stores the text and busy flag and repaints. While busy it starts the animation, and
 * StepMore keeps it stepping only as long as ambient animation allows. OnPaint pulses the dot only
 * while busy.
 */
using System.Drawing;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI
{
    /// <summary>Barra de status no rodapé: o que o app está fazendo, com um ponto que pulsa enquanto trabalha.</summary>
    public class StatusBar : NControl, IAmbient
    {
        string _text = "Pronto";
        bool _busy;

        public StatusBar() { Height = Theme.S(30); BackColor = Theme.Bg2; }

        public void Set(string text, bool busy)
        {
            // Null becomes empty, so painting never gets a null string.
            _text = text ?? "";
            _busy = busy;
            Invalidate();
            // When idle, Invalidate alone is enough: StepMore returns false and the dot stays
            // still.
            if (busy) Kick();
        }

        /// <summary>
        /// The dot pulses only while busy and while ambient animation runs; Anim.WakeAll resumes it.
        /// </summary>
        protected override bool StepMore(float dt) { return _busy && Anim.KeepAmbient(this); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Smooth(g);
            using (var p = new Pen(Theme.Border)) g.DrawLine(p, 0, 0, Width, 0);
            var dot = new PointF(Theme.S(18), Height / 2f);
            Color c = _busy ? Theme.Accent2 : Theme.Good;
            // Idle uses a fixed 0.5: glow alpha 40 + 80 × 0.5 = 80 and a white mix of 0.125.
            float k = _busy ? Anim.Pulse(2.2f) : 0.5f;
            Theme.Glow(g, dot, Theme.S(10), c, (int)(40 + 80 * k));
            using (var b = new SolidBrush(Theme.Mix(c, Color.White, 0.25 * k)))
                g.FillEllipse(b, dot.X - Theme.Sf(3.5f), dot.Y - Theme.Sf(3.5f), Theme.Sf(7), Theme.Sf(7));
            // Reserves a scaled 120 px at the right for the version, so a long status ends in an
            // ellipsis before it.
            int vw = Theme.S(120);
            Theme.Text(g, _text, Theme.Small, _busy ? Theme.Fore : Theme.Dim, new Rectangle(Theme.S(32), 0, Width - Theme.S(40) - vw, Height), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, "IxsaLio " + Brand.Version, Theme.Tiny, Theme.Faint, new Rectangle(Width - vw - Theme.S(14), 0, vw, Height), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
    }
}
