using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Cylelix.UI
{
    /// <summary>
    /// Pilha vertical com rolagem, o corpo de cada página: os filhos ficam um embaixo do outro
    /// na largura toda, na ordem em que foram adicionados.
    /// </summary>
    public class VStack : Panel, IBackdropSurface
    {
        int Pad { get { return Theme.S(28); } }
        int Gap { get { return Theme.S(14); } }

        public VStack()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Bg;
            AutoScroll = true;
        }

        public void Add(Control c) { Controls.Add(c); }

        /// <summary>
        /// Tira todos os filhos. Os de keep só saem da pilha (quem chamou os reaproveita); os
        /// outros são descartados.
        /// </summary>
        public void Clear(params Control[] keep)
        {
            SuspendLayout();
            foreach (Control c in Controls.Cast<Control>().ToList())
            {
                Controls.Remove(c);
                if (Array.IndexOf(keep, c) < 0) c.Dispose();
            }
            ResumeLayout();
        }

        /// <summary>Rola pela distância de um giro da roda do mouse (delta de MouseEventArgs).</summary>
        public void Wheel(int delta)
        {
            AutoScrollPosition = new Point(0, -AutoScrollPosition.Y - delta);
            // The backdrop is fixed to the window, so the pixels the scroll moved are painted again.
            Invalidate(true);
        }

        protected override void OnMouseWheel(MouseEventArgs e) { Wheel(e.Delta); }
        protected override void OnScroll(ScrollEventArgs se) { base.OnScroll(se); Invalidate(true); }
        protected override void OnPaintBackground(PaintEventArgs e) { Backdrop.Paint(e.Graphics, this, e.ClipRectangle); }

        // A scroll bar appearing or going away changes the width every child gets.
        protected override void OnClientSizeChanged(EventArgs e) { base.OnClientSizeChanged(e); PerformLayout(); }

        // While the stack itself is hidden every child reads as hidden, so the layout is redone
        // when it shows.
        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); if (Visible) PerformLayout(); }

        protected override void OnLayout(LayoutEventArgs e)
        {
            int full = ClientSize.Width, y = Theme.S(4), top = AutoScrollPosition.Y;
            foreach (Control c in Controls)
            {
                // Only a visible stack can tell a hidden child from one hidden with it.
                if (Visible && !c.Visible) continue;
                // IFullWidth children span the whole width; the rest keep the page margins.
                bool wide = c is IFullWidth;
                int w = wide ? full : full - Pad * 2;
                int h = c is IAutoHeight ah ? ah.HeightFor(w) : c.Height;
                c.SetBounds(wide ? 0 : Pad, y + top, w, h);
                y += h + Gap;
            }
            AutoScrollMinSize = new Size(0, y - Gap + Pad);
            base.OnLayout(e);
        }
    }
}
