using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Cylelix.UI
{
    /// <summary>
    /// Familias da marca: Archivo (display) e Inter (UI). Os .ttf embutidos entram como fontes
    /// privadas do processo; no Mono, PrivateFontCollection nao le memoria, entao vao para um
    /// temporario. Sem a fonte, o nome vira "Segoe UI"/"Segoe UI Semibold" — fallback do Windows.
    /// </summary>
    public static class BrandFonts
    {
        /// <summary>
        /// Ui and InterSemiBold name the same family.
        /// </summary>
        public const string Ui = "Cylelix Inter SB"; // UI
        public const string InterSemiBold = "Cylelix Inter SB";
        public const string Archivo = "Cylelix Archivo";  // display
        public const string Inter = "Cylelix Inter";

        [DllImport("gdi32.dll")] private static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, ref uint pcFonts);
        private static readonly PrivateFontCollection Pfc = new PrivateFontCollection();
        /// <summary>
        /// The font memory must stay valid while the fonts are in use, so these buffers are never
        /// freed.
        /// </summary>
        private static readonly List<IntPtr> Pinned = new List<IntPtr>(); // fica alocado ate o exit do processo
        private static bool _loaded;

        private static void Load()
        {
            if (_loaded) return;
            // Set before loading, so a failed or partial load is never retried.
            _loaded = true;
            Assembly asm = typeof(BrandFonts).Assembly;
            foreach (string res in asm.GetManifestResourceNames())
            {
                if (!res.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)) continue;
                // A failing resource skips only that font; the others still load.
                try
                {
                    byte[] data;
                    using (Stream s = asm.GetManifestResourceStream(res))
                    using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); data = ms.ToArray(); }
                    IntPtr buf = Marshal.AllocCoTaskMem(data.Length);
                    Marshal.Copy(data, 0, buf, data.Length);
                    Pinned.Add(buf);
                    bool mono = Type.GetType("Mono.Runtime") != null;
                    try
                    {
                        if (mono) throw new NotSupportedException();
                        Pfc.AddMemoryFont(buf, data.Length);
                    }
                    catch
                    {
                        // The file name is derived from the resource name, so every run writes the
                        // same path.
                        string tmp = Path.Combine(Path.GetTempPath(), "cylelix-" + res);
                        File.WriteAllBytes(tmp, data);
                        Pfc.AddFontFile(tmp);
                    }
                    // registro GDI da mesma memoria
                    try { uint c = 0; AddFontMemResourceEx(buf, (uint)data.Length, IntPtr.Zero, ref c); } catch { }
                }
                catch { }
            }
        }

        private static FontFamily Family(string name)
        {
            Load();
            foreach (FontFamily f in Pfc.Families)
                if (f.Name == name) return f;
            return null;
        }

        public static Font Get(string family, float size, FontStyle style = FontStyle.Regular)
        {
            try
            {
                // No Mono a fonte e pedida pelo nome; no Windows, pela familia privada.
                // Sem ela: familias do fallback do Windows.
                if (Type.GetType("Mono.Runtime") != null) return new Font(family, size, style);
                FontFamily f = Family(family);
                if (f != null)
                {
                    // A missing style falls back to Bold if the family has it, otherwise Regular:
                    // an Italic request on a bold-only family gives Bold.
                    if (!f.IsStyleAvailable(style))
                        style = f.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Regular;
                    return new Font(f, size, style, GraphicsUnit.Point);
                }
            }
            catch { }
            // Also reached after any exception; Inter maps to Segoe UI, every other name to
            // Segoe UI Semibold.
            return new Font(family == Inter ? "Segoe UI" : "Segoe UI Semibold", size, style);
        }
    }
}
