using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI
{
    /// <summary>
    /// Menu lateral: logo no topo, títulos das seções, a pílula que marca o item aberto e, no
    /// rodapé, a conta (foto e nome) com a engrenagem das configurações. Os itens (NavButton) são
    /// adicionados e posicionados pela MainForm.
    /// </summary>
    public class Sidebar : NControl
    {
        public event Action SettingsClicked;
        public event Action ProfileClicked;
        public LicenseInfo License;
        public readonly List<Tuple<string, int>> SectionLabels = new List<Tuple<string, int>>();
        public int NavBottom, PillHeight;
        float _pillY = -1, _pillTo;
        int _hot; // 1 = conta, 2 = engrenagem

        public Sidebar() { BackColor = Theme.Sidebar; }

        /// <summary>
        /// The first call places the pill at once; later calls slide it there.
        /// </summary>
        public void MovePill(int top)
        {
            _pillTo = top;
            if (_pillY < 0) _pillY = top;
            Kick();
        }

        protected override bool StepMore(float dt)
        {
            float from = _pillY;
            _pillY = Anim.Approach(_pillY, _pillTo, dt, 16f);
            // The nav buttons are transparent, so the strip the pill crossed is repainted with them.
            int y0 = (int)Math.Min(from, _pillY), y1 = (int)Math.Max(from, _pillY) + PillHeight + Theme.S(4);
            Invalidate(new Rectangle(0, y0, Width, y1 - y0), true);
            return _pillY != _pillTo;
        }

        // The footer sits at the bottom, or just below the last item when the list runs past it.
        Rectangle AccountRect
        {
            get { return new Rectangle(Theme.S(12), Math.Max(Height - Theme.S(72), NavBottom + Theme.S(12)), Width - 2 - Theme.S(24), Theme.S(56)); }
        }
        Rectangle GearRect
        {
            get { var a = AccountRect; return new Rectangle(a.Right - Theme.S(42), a.Y + Theme.S(10), Theme.S(36), Theme.S(36)); }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hot = GearRect.Contains(e.Location) ? 2 : AccountRect.Contains(e.Location) ? 1 : 0;
            if (hot == _hot) return;
            _hot = hot;
            Cursor = hot != 0 ? Cursors.Hand : Cursors.Default;
            Invalidate(AccountRect);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hot != 0) { _hot = 0; Cursor = Cursors.Default; Invalidate(AccountRect); }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            var h = _hot == 2 ? SettingsClicked : _hot == 1 ? ProfileClicked : null;
            if (h != null) h();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Smooth(g);
            using (var p = new Pen(Theme.Border)) g.DrawLine(p, Width - 1, 0, Width - 1, Height);

            // logo + separador (os itens começam em S(84))
            int x = Theme.S(24);
            Theme.Glow(g, new PointF(x + Theme.S(17), Theme.S(38)), Theme.S(60), Theme.Accent, 40);
            if (Assets.Mark != null)
            {
                Assets.Draw(g, Assets.Mark, Theme.S(34), x, Theme.S(21));
                x += Assets.WidthFor(Assets.Mark, Theme.S(34)) + Theme.S(10);
            }
            Theme.Text(g, "IxsaLio", Theme.H1, Theme.Fore, new Rectangle(x, Theme.S(18), Width - x - Theme.S(8), Theme.S(24)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, "CYLELIX STUDIO", Theme.Tiny, Theme.Accent2, new Rectangle(x, Theme.S(42), Width - x - Theme.S(8), Theme.S(16)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            using (var p = new Pen(Theme.Border)) g.DrawLine(p, Theme.S(20), Theme.S(74), Width - Theme.S(21), Theme.S(74));

            foreach (var s in SectionLabels)
                Theme.Text(g, s.Item1.ToUpperInvariant(), Theme.Tiny, Theme.Faint, new Rectangle(Theme.S(26), s.Item2, Width - Theme.S(40), Theme.S(16)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            if (_pillY >= 0 && PillHeight > 0)
            {
                var pill = new RectangleF(Theme.S(12), _pillY + Theme.S(1), Width - 2 - Theme.S(24), PillHeight);
                Theme.Glow(g, new PointF(pill.X + Theme.S(20), pill.Y + pill.Height / 2), Theme.S(46), Theme.Accent2, 60);
                Theme.FillRoundGradient(g, pill, Theme.S(9), Theme.Accent, Theme.Accent2, 0);
            }

            // conta no rodapé: foto, nome e situação da licença; engrenagem à direita
            var a = AccountRect;
            using (var p = new Pen(Theme.Border)) g.DrawLine(p, Theme.S(20), a.Y - Theme.S(6), Width - Theme.S(21), a.Y - Theme.S(6));
            if (_hot == 1) Theme.FillRound(g, Theme.A(Theme.Ice, 18), a, Theme.S(12));
            var gear = GearRect;
            if (_hot == 2) Theme.FillRound(g, Theme.A(Theme.Ice, 24), gear, Theme.S(9));
            Icons.Draw(g, "gear", RectangleF.Inflate(gear, -Theme.S(9), -Theme.S(9)), _hot == 2 ? Theme.Fore : Theme.Dim, 1f);
            var av = new RectangleF(a.X + Theme.S(8), a.Y + Theme.S(10), Theme.S(36), Theme.S(36));
            // The name is read once per paint: the saved name comes from a file.
            string name = Account.DisplayName(License);
            Theme.Avatar(g, av, name, 0);
            var lic = License;
            string sub = lic == null || !lic.Valid ? "Sem licença" : lic.IsTrial ? "Teste grátis" : lic.Technician ? "Licença de técnico" : "Licença ativa";
            int tx = (int)av.Right + Theme.S(10), tw = gear.X - tx - Theme.S(4);
            Theme.Text(g, name, Theme.SmallBold2, Theme.Fore, new Rectangle(tx, a.Y + Theme.S(9), tw, Theme.S(20)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, sub, Theme.Tiny, lic != null && lic.Valid ? Theme.Good : Theme.Warn, new Rectangle(tx, a.Y + Theme.S(29), tw, Theme.S(16)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }
}
