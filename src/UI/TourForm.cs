/*
 * Shows a fixed sequence of welcome steps in a modal window, one step at a time, with back, next
 * and skip buttons. Show decides whether the window opens at all, and it records the "seen" flag
 * before opening. The constructor places the three buttons along the bottom and calls Go(0). Go
 * clamps the step index, sets which buttons are visible and what the next button says, then
 * invalidates; OnPaint draws the rest of the current step from Steps. _step is the only state
 * shared by the click handlers, Go and OnPaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI
{
    /// <summary>Tour de boas-vindas: alguns passos explicando o menu. Abre sozinho só na primeira vez.</summary>
    public class TourForm : Form
    {
        /// <summary>
        /// Each row holds an icon name, a title and a body, read in OnPaint as s[0], s[1] and s[2].
        /// The "PASSO n DE m" label, the last-step checks and the dot row all follow Steps.Length,
        /// so adding a row needs no other change.
        /// </summary>
        static readonly string[][] Steps =
        {
            new[] { "sparkles", "Boas-vindas ao IxsaLio", "Em poucos passos, veja por onde começar. Tudo fica no menu à esquerda, e cada mudança que o app faz pode ser desfeita." },
            new[] { "settings2", "Reparo e segurança", "Antes da primeira otimização, crie um ponto de restauração. Lá também fica o \"Desfazer tudo\", que volta cada ajuste ao valor original." },
            new[] { "dashboard", "Painel", "O resumo do seu PC ao vivo, com atalhos para otimizar e a medição de antes e depois." },
            new[] { "chip", "Checkup Gamer", "Acha o que tira FPS sem você saber: monitor em 60 Hz, memória lenta, driver velho e mais." },
            new[] { "rocket", "Modo Jogo", "Quando um jogo abre, o PC fica focado nele. Quando fecha, tudo volta ao normal sozinho." },
            new[] { "info", "Ajuda e configurações", "Dúvidas comuns, suporte no WhatsApp e este tour de novo ficam em \"Ajuda\". A aparência e a sua conta ficam na engrenagem, embaixo do menu." },
        };

        private readonly NButton _back, _next, _skip;
        /// <summary>
        /// Kept within 0..Steps.Length-1 by Go, so OnPaint can index Steps with it directly.
        /// </summary>
        private int _step;

        /// <summary>
        /// Without force it opens only if it was never shown; "seen" is saved before it opens, so
        /// closing it early also counts.
        /// </summary>
        public static void Show(IWin32Window owner, bool force)
        {
            // A stored value other than "1", or no value, counts as not seen; force skips the
            // check entirely.
            if (!force && Settings.Get("tour.visto", null) == "1") return;
            Settings.Set("tour.visto", "1");
            // The using disposes the form once its modal loop ends, whichever button closed it.
            using (var f = new TourForm()) f.ShowDialog(owner);
        }

        public TourForm()
        {
            Text = "Tour do IxsaLio";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // No automatic rescaling, so the pixel layout computed through Theme.S below is used
            // as given.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Bg; ForeColor = Theme.Fore; Font = Theme.Body;
            DoubleBuffered = true;
            ClientSize = new Size(Theme.S(540), Theme.S(400));
            // In unscaled units: by = 400 - 28 - 40 = 332, so the 40-high buttons end 28 above the
            // bottom edge.
            int pad = Theme.S(28), by = ClientSize.Height - pad - Theme.S(40);
            _next = new NButton("Próximo", null, ButtonKind.Primary);
            // Right-aligned: x = 540 - 28 - 140 = 372 in unscaled units.
            _next.SetBounds(ClientSize.Width - pad - Theme.S(140), by, Theme.S(140), Theme.S(40));
            // On the last step the same button closes the form instead of advancing.
            _next.Click += (s, e) => { if (_step == Steps.Length - 1) Close(); else Go(1); };
            _back = new NButton("Voltar", null, ButtonKind.Secondary);
            // Placed 8 to the left of the next button: 372 - 8 - 110 = 254.
            _back.SetBounds(_next.Left - Theme.S(8) - Theme.S(110), by, Theme.S(110), Theme.S(40));
            _back.Click += (s, e) => Go(-1);
            _skip = new NButton("Pular tour", null, ButtonKind.Ghost);
            // Starts 12 left of the padding and takes its width from the button's own preferred
            // width.
            _skip.SetBounds(pad - Theme.S(12), by, _skip.PreferredWidth, Theme.S(40));
            _skip.Click += (s, e) => Close();
            Controls.Add(_next); Controls.Add(_back); Controls.Add(_skip);
            // Sets the buttons for step 0; without it the back button would show on the first step
            // and the skip button on every step.
            Go(0);
        }

        private void Go(int delta)
        {
            // Clamped: Go(-1) on step 0 stays at 0, and Go(1) on the last step stays there.
            _step = Math.Max(0, Math.Min(Steps.Length - 1, _step + delta));
            _back.Visible = _step > 0;
            // Hidden on the last step, where the next button already closes the form.
            _skip.Visible = _step < Steps.Length - 1;
            _next.Text = _step == Steps.Length - 1 ? "Começar" : "Próximo";
            // OnPaint draws the step's text and dots, so it must run again after every change of
            // _step.
            Invalidate();
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Themes.SetCaption(this); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            int pad = Theme.S(28), w = ClientSize.Width - pad * 2;
            var s = Steps[_step];
            Theme.Glow(g, new PointF(pad + Theme.S(36), Theme.S(96)), Theme.S(150), Theme.Accent, 45);
            // The label is 1-based: _step 0 reads "PASSO 1 DE 6".
            Theme.Text(g, "PASSO " + (_step + 1) + " DE " + Steps.Length, Theme.Tiny, Theme.Accent2, new Rectangle(pad, Theme.S(24), w, Theme.S(16)), TextFormatFlags.VerticalCenter);
            Theme.IconTile(g, new RectangleF(pad, Theme.S(56), Theme.S(72), Theme.S(72)), s[0], Theme.Accent2, 0.8f);
            Theme.Text(g, s[1], Theme.Title, Theme.Fore, new Rectangle(pad, Theme.S(146), w, Theme.S(36)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, s[2], Theme.Body, Theme.Dim, new Rectangle(pad, Theme.S(190), w, Theme.S(90)), TextFormatFlags.WordBreak);
            // um ponto por passo; o atual mais largo
            float x = pad, y = ClientSize.Height - pad - Theme.S(62);
            for (int i = 0; i < Steps.Length; i++)
            {
                // With six steps and the current one at index 2, the widths are 8, 8, 22, 8, 8, 8
                // plus five gaps of 6, for 92 units in total.
                float dw = i == _step ? Theme.S(22) : Theme.S(8);
                Theme.FillRound(g, i == _step ? Theme.Accent2 : Theme.Track, new RectangleF(x, y, dw, Theme.S(8)), Theme.S(4));
                x += dw + Theme.S(6);
            }
        }
    }
}
