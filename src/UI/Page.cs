/*
 * A full-size page with a header docked to the top and a VStack body filling the rest, painted
 * over the shared Backdrop. Shown runs FirstShow only on the first call and EveryShow on every
 * call.
 */
using System.Windows.Forms;

namespace Cylelix.UI
{
    public class Page : Panel, IBackdropSurface
    {
        public readonly PageHeader Header;
        public readonly VStack Body = new VStack { Dock = DockStyle.Fill };
        bool _shown;

        public Page(string title, string subtitle)
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg; Dock = DockStyle.Fill;
            Header = new PageHeader(title, subtitle) { Dock = DockStyle.Top };
            Controls.Add(Header);
            Controls.Add(Body);
            // Docking is laid out from back to front in z-order, so the Fill body must be in front
            // to take only the space the header leaves.
            Body.BringToFront();
        }
        protected override void OnPaintBackground(PaintEventArgs e) { Backdrop.Paint(e.Graphics, this, e.ClipRectangle); }
        public void Shown() { if (!_shown) { _shown = true; FirstShow(); } EveryShow(); }
        protected virtual void FirstShow() { }
        protected virtual void EveryShow() { }
        public virtual void Hidden() { }
    }
}
