using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using Cylelix.Core;

namespace Cylelix.UI
{
    /// <summary>
    /// Logos da marca (recursos embutidos assets/*.png), servidos recoloridos pela matiz do tema
    /// (Themes.Tinted) e com cópias redimensionadas em cache.
    /// </summary>
    public static class Assets
    {
        // The shipped src/UI/Assets/mark.png and full.png are blank placeholders.
        static Bitmap _mark, _full;
        static readonly Dictionary<Tuple<Bitmap, int>, Bitmap> _scaled = new Dictionary<Tuple<Bitmap, int>, Bitmap>();

        /// <summary>O símbolo; null enquanto o recurso não puder ser lido.</summary>
        public static Bitmap Mark { get { return Themes.Tinted(_mark ?? (_mark = Load("assets/mark.png"))); } }
        /// <summary>O logo com o nome.</summary>
        public static Bitmap Full { get { return Themes.Tinted(_full ?? (_full = Load("assets/full.png"))); } }

        static Bitmap Load(string name)
        {
            try
            {
                using (Stream s = typeof(Assets).Assembly.GetManifestResourceStream(name))
                {
                    if (s == null) return null;
                    // Copied, because a Bitmap read from a stream needs the stream for its lifetime.
                    using (Bitmap b = new Bitmap(s)) return new Bitmap(b);
                }
            }
            catch (Exception ex) { Log.Warn("Logo " + name + ": " + ex.Message); return null; }
        }

        public static int WidthFor(Bitmap b, int height)
        {
            return b == null || b.Height == 0 ? 0 : (int)Math.Round(b.Width * (double)height / b.Height);
        }

        /// <summary>Desenha b com a altura dada (largura pela proporção) e opacidade alpha 0..1.</summary>
        public static void Draw(Graphics g, Bitmap b, int height, float x, float y, float alpha = 1f)
        {
            Bitmap s = Scaled(b, height);
            if (s == null || alpha <= 0f) return;
            RectangleF r = new RectangleF(x, y, s.Width, s.Height);
            if (alpha >= 1f) { g.DrawImage(s, r); return; }
            using (ImageAttributes ia = new ImageAttributes())
            {
                ia.SetColorMatrix(new ColorMatrix { Matrix33 = alpha });
                g.DrawImage(s, new[] { r.Location, new PointF(r.Right, r.Y), new PointF(r.X, r.Bottom) }, new RectangleF(0, 0, s.Width, s.Height), GraphicsUnit.Pixel, ia);
            }
        }

        /// <summary>Cópia de b em alta qualidade com a altura size (cache até ClearScaled).</summary>
        public static Bitmap Scaled(Bitmap b, int size)
        {
            if (b == null || size <= 0) return null;
            Tuple<Bitmap, int> k = Tuple.Create(b, size);
            Bitmap r;
            if (_scaled.TryGetValue(k, out r)) return r;
            // Animated sizes would grow the cache without end.
            if (_scaled.Count >= 32) ClearScaled();
            r = new Bitmap(Math.Max(1, WidthFor(b, size)), size, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(r))
            using (ImageAttributes ia = new ImageAttributes())
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                ia.SetWrapMode(WrapMode.TileFlipXY);
                g.DrawImage(b, new Rectangle(0, 0, r.Width, r.Height), 0, 0, b.Width, b.Height, GraphicsUnit.Pixel, ia);
            }
            _scaled[k] = r;
            return r;
        }

        public static void ClearScaled()
        {
            foreach (Bitmap b in _scaled.Values) b.Dispose();
            _scaled.Clear();
        }
    }
}
