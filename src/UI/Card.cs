using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cylelix.UI
{
    /// <summary>
    /// Cartão: a superfície arredondada do tema, com brilho ao passar o mouse, que abriga outros
    /// controles. Subclasses chamam base.OnPaint primeiro e desenham por cima.
    /// </summary>
    public class Card : Panel, IAnimated, IBackdropSurface
    {
        bool _hoverGlow = true, _hover;
        Color _glow = Theme.Accent;
        float _hoverT;

        public Card()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                     ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Theme.Bg;
            ForeColor = Theme.Fore;
            Font = Theme.Body;
        }

        public bool HoverGlow { get { return _hoverGlow; } set { _hoverGlow = value; Invalidate(); } }
        public Color Glow { get { return _glow; } set { _glow = value; Invalidate(); } }
        public float Radius { get { return Theme.Sf(16); } }
        /// <summary>Eased hover level, 0..1. Stays 0 when HoverGlow is off.</summary>
        public float HoverAmount { get { return _hoverT; } }

        public virtual bool Step(float dt)
        {
            float to = _hover && _hoverGlow ? 1f : 0f;
            _hoverT = Anim.Approach(_hoverT, to, dt, 14f);
            return _hoverT != to;
        }

        /// <summary>
        /// Moving onto a child raises MouseLeave on the card, so hover follows the cursor position
        /// instead, checked again whenever the card or one of its children is left.
        /// </summary>
        void TrackHover()
        {
            bool h = !IsDisposed && ClientRectangle.Contains(PointToClient(Cursor.Position));
            if (h != _hover) { _hover = h; Anim.Request(this); }
        }

        void ChildLeave(object sender, EventArgs e) { TrackHover(); }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Anim.Request(this); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { TrackHover(); base.OnMouseLeave(e); }
        protected override void OnControlAdded(ControlEventArgs e) { e.Control.MouseLeave += ChildLeave; base.OnControlAdded(e); }
        protected override void OnControlRemoved(ControlEventArgs e) { e.Control.MouseLeave -= ChildLeave; base.OnControlRemoved(e); }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            WheelHelper.Forward(this, e);
            base.OnMouseWheel(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Same rule as NControl: over a backdrop surface the rounded corners show the backdrop.
            if (Parent is IBackdropSurface && BackColor.A == 255)
            {
                Backdrop.Paint(e.Graphics, this, e.ClipRectangle);
                return;
            }
            base.OnPaintBackground(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            Theme.DrawCard(g, new RectangleF(0, 0, Width - 1, Height - 1), Radius, _glow, _hoverT);
            // Raises Paint after the surface, so handlers draw on top of it.
            base.OnPaint(e);
        }
    }
}
