using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cylelix.UI
{
    /// <summary>
    /// Linha de controles lado a lado numa pilha de página. Altura fixa, ou (com 0) a do filho
    /// mais alto; larguras iguais ou pelos pesos de Weights.
    /// </summary>
    public class HRow : Control, IAutoHeight, IBackdropSurface
    {
        readonly int _height;
        float[] _weights;

        int Gap { get { return Theme.S(14); } }

        public HRow(int height, params Control[] children)
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Bg;
            _height = height;
            foreach (var c in children) Controls.Add(c);
        }

        /// <summary>Relative column widths, one per child; missing entries count as 1.</summary>
        public float[] Weights { get { return _weights; } set { _weights = value; PerformLayout(); } }

        float Weight(int i) { return _weights != null && i < _weights.Length ? _weights[i] : 1f; }

        int[] Widths(int width)
        {
            int n = Controls.Count;
            var w = new int[n];
            float sum = 0;
            for (int i = 0; i < n; i++) sum += Weight(i);
            int free = Math.Max(0, width - Gap * (n - 1)), used = 0;
            // The last column takes the rounding remainder so the row ends flush.
            for (int i = 0; i < n; i++) { w[i] = i == n - 1 ? free - used : (int)(free * Weight(i) / sum); used += w[i]; }
            return w;
        }

        public int HeightFor(int width)
        {
            if (_height > 0) return _height;
            var w = Widths(width);
            int h = 0, fixedH = 0;
            // Children that size themselves decide; a plain filler (a blank Panel) only counts
            // when nothing else does.
            for (int i = 0; i < Controls.Count; i++)
            {
                var c = Controls[i];
                if (c is IAutoHeight ah) h = Math.Max(h, ah.HeightFor(w[i]));
                else fixedH = Math.Max(fixedH, c.Height);
            }
            return h > 0 ? h : fixedH;
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            var w = Widths(Width);
            int x = 0;
            for (int i = 0; i < Controls.Count; i++) { Controls[i].SetBounds(x, 0, w[i], Height); x += w[i] + Gap; }
            base.OnLayout(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            WheelHelper.Forward(this, e);
            base.OnMouseWheel(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e) { Backdrop.Paint(e.Graphics, this, e.ClipRectangle); }
    }
}
