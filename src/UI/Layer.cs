using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Cylelix.UI
{
    /// <summary>
    /// Cache fora da tela da parte estática de uma pintura: só redesenha quando o tamanho, a chave
    /// ou o tema (Themes.Version) mudam; no resto, apenas copia o bitmap.
    /// </summary>
    public sealed class Layer : IDisposable
    {
        Bitmap _bmp;
        string _key;
        int _version = -1;

        public void Draw(Graphics g, int width, int height, string key, Action<Graphics> paintStatic)
        {
            if (width <= 0 || height <= 0) return;
            if (_bmp == null || _bmp.Width != width || _bmp.Height != height)
            {
                _bmp?.Dispose();
                _bmp = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
                _version = -1;
            }
            if (_key != key || _version != Themes.Version)
            {
                using (Graphics lg = Graphics.FromImage(_bmp))
                {
                    lg.Clear(Color.Transparent);
                    Theme.Smooth(lg);
                    Theme.Offscreen = true;
                    try { paintStatic(lg); }
                    finally { Theme.Offscreen = false; }
                }
                _key = key;
                _version = Themes.Version;
            }
            g.DrawImage(_bmp, new Rectangle(0, 0, width, height), 0, 0, width, height, GraphicsUnit.Pixel);
        }

        public void Dispose()
        {
            _bmp?.Dispose();
            _bmp = null;
        }
    }
}
