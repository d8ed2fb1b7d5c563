using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Cylelix.UI
{
    /// <summary>
    /// Efeito da troca de página: a foto da página nova surge sobre o fundo e, no fim, o efeito
    /// se remove e se descarta sozinho (junto com a foto).
    /// </summary>
    public class TransitionOverlay : Control, IAnimated
    {
        readonly Bitmap _shot;
        float _t;
        bool _done;
        const float Duration = 0.22f;

        public TransitionOverlay(Bitmap shot)
        {
            _shot = shot;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        }

        // Started once it is on screen; in the Off mode Anim steps it to the end at once.
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Anim.Request(this); }

        public bool Step(float dt)
        {
            _t = Math.Min(1f, _t + dt / Duration);
            if (_t < 1f) return true;
            if (!_done)
            {
                _done = true;
                // Deferred so the Anim tick (or the Request in OnHandleCreated) is not disposing
                // the control it is still using.
                BeginInvoke(new Action(Dispose));
            }
            return false;
        }

        protected override void OnPaintBackground(PaintEventArgs e) { Backdrop.Paint(e.Graphics, this, e.ClipRectangle); }

        protected override void OnPaint(PaintEventArgs e)
        {
            float k = Anim.EaseOutCubic(_t);
            // The page fades in while it rises the last few pixels into place.
            int dy = (int)((1f - k) * Theme.S(14));
            using (var ia = new ImageAttributes())
            {
                ia.SetColorMatrix(new ColorMatrix { Matrix33 = k });
                e.Graphics.DrawImage(_shot, new Rectangle(0, dy, _shot.Width, _shot.Height), 0, 0, _shot.Width, _shot.Height, GraphicsUnit.Pixel, ia);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Control.Dispose also takes it out of its parent's Controls.
            base.Dispose(disposing);
            if (disposing) _shot.Dispose();
        }
    }
}
