/*
 * Recolors a WinForms UI at runtime from a chosen accent color, background base and style, all
 * persisted through Settings. Apply resolves the accent to an HSL hue and saturation and stores
 * them in the shared _hue, _sat and _base fields. It then converts each design-palette color,
 * authored around a 220° blue, through Base and ConvertColor into the static Theme fields, and
 * optionally saves the choice. Before anything changes, Apply takes a Snapshot of the old Theme
 * colors. Restyle then walks every open form, swapping any color whose old ARGB matches. Base, T
 * and Tinted read the shared fields and caches, so they only reflect a new theme once Apply has
 * cleared those caches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI
{
    // Interface para componentes que recalculam as próprias cores em ThemeChanged
    public interface IThemed
    {
        /// <summary>
        /// Walk calls this on every themed control that is not a Form, and Restyle calls it on each
        /// open form after the form's whole tree has been walked.
        /// </summary>
        void ThemeChanged();
    }

    /// <summary>
    /// Id is the value Apply writes to the "tema.cor" setting and the one CurrentAccent matches on.
    /// </summary>
    public class AccentPreset
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public Color A { get; set; }
        public Color B { get; set; }
    }

    /// <summary>
    /// Id is the value compared in Apply and in ConvertColor's switch; any other id is treated as
    /// "tingido".
    /// </summary>
    public class BasePreset
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
    }

    public static class Themes
    {
        // Matiz do sistema de design (azul Cylelix) — toda cor-base é uma "matiz a partir deste azul"
        private const float DesignHue = 220f;

        /// <summary>
        /// Shorthand for the preset list, parsing both hex strings through Theme.Hex.
        /// </summary>
        private static AccentPreset P(string id, string name, string a, string b)
        {
            return new AccentPreset { Id = id, Name = name, A = Theme.Hex(a), B = Theme.Hex(b) };
        }

        // Cores de destaque: A é a cor principal, B a cor de transição (gradientes)
        public static readonly List<AccentPreset> Accents = new List<AccentPreset>
        {
            P("azul",      "Azul Cylelix",   "#1E6BFF", "#22D3EE"),
            P("roxo",      "Roxo Neon",    "#7C3AED", "#C084FC"),
            P("rosa",      "Rosa",         "#DB2777", "#F472B6"),
            P("vermelho",  "Vermelho Gamer","#E11D48", "#FB7185"),
            P("laranja",   "Laranja",      "#EA580C", "#FBBF24"),
            P("dourado",   "Dourado",      "#CA8A04", "#FDE047"),
            P("verde",     "Verde",        "#059669", "#34D399"),
            P("ciano",     "Ciano",        "#0891B2", "#67E8F9"),
            P("prata",     "Prata",        "#64748B", "#E2E8F0"),
        };

        /// <summary>
        /// Apply accepts only these ids for the base and falls back to "tingido" for anything else.
        /// </summary>
        public static readonly List<BasePreset> Bases = new List<BasePreset>
        {
            new BasePreset { Id = "tingido", Name = "Combinando",  Desc = "Fundo escuro na cor do tema" },
            new BasePreset { Id = "preto",   Name = "Preto",       Desc = "Preto puro (AMOLED)" },
            new BasePreset { Id = "grafite", Name = "Grafite",     Desc = "Cinza escuro neutro" },
        };

        // ---------------- estado ----------------
        public static int Version { get; private set; } = 0;
        /// <summary>
        /// Accent hue in degrees, set by Apply from the accent's A color. ConvertColor rotates
        /// every design color by its distance from DesignHue, so with _hue at 220 the design hues
        /// stay unchanged.
        /// </summary>
        private static float _hue = DesignHue;
        /// <summary>
        /// Either 1, or 0.25 when the accent is nearly gray. For example, "prata" #64748B has HSL
        /// saturation of about 0.16, so _sat becomes 0.25. A value below 1 also makes Tinted
        /// desaturate logos.
        /// </summary>
        private static float _sat = 1f;
        /// <summary>
        /// Base id read by ConvertColor through Base; because results are cached, changing it
        /// requires clearing _tintCache.
        /// </summary>
        private static string _base = "tingido";

        /// <summary>
        /// Palette used for any style other than "luminoso"; every key listed here is read by
        /// Apply.
        /// </summary>
        private static readonly Dictionary<string, Color> Design = new Dictionary<string, Color>
        {
            ["Bg"] = Theme.Hex("#04070E"), ["Bg2"] = Theme.Hex("#081022"), ["Sidebar"] = Theme.Hex("#050A15"),
            ["Card"] = Theme.Hex("#0A1324"), ["Card2"] = Theme.Hex("#0E1A32"), ["CardHover"] = Theme.Hex("#112040"),
            ["Border"] = Theme.Hex("#15233F"), ["BorderHi"] = Theme.Hex("#2A4A80"), ["Track"] = Theme.Hex("#1A2B50"),
            ["Fore"] = Theme.Hex("#F2F6FF"), ["Dim"] = Theme.Hex("#8EA2C9"), ["Faint"] = Theme.Hex("#4E6290"),
        };

        /// <summary>
        /// Palette for the "luminoso" style: near-neutral darks, with a vivid blue BorderHi.
        /// </summary>
        private static readonly Dictionary<string, Color> DesignLum = new Dictionary<string, Color>
        {
            ["Bg"] = Theme.Hex("#000000"), ["Bg2"] = Theme.Hex("#07080C"), ["Sidebar"] = Theme.Hex("#0A0B10"),
            ["Card"] = Theme.Hex("#0A0B10"), ["Card2"] = Theme.Hex("#111319"), ["CardHover"] = Theme.Hex("#161925"),
            ["Border"] = Theme.Hex("#1C1F2B"), ["BorderHi"] = Theme.Hex("#1F4DFF"), ["Track"] = Theme.Hex("#1C1F2A"),
            ["Fore"] = Theme.Hex("#FFFFFF"), ["Dim"] = Theme.Hex("#9AA1B5"), ["Faint"] = Theme.Hex("#5B6276"),
        };

        // cores-base já convertidas (por ARGB de design) e logos já recoloridos
        private static readonly Dictionary<int, Color> _tintCache = new Dictionary<int, Color>();
        /// <summary>
        /// Keyed by the source Bitmap instance, not by its pixels; Apply empties it on each theme
        /// change.
        /// </summary>
        private static readonly Dictionary<Bitmap, Bitmap> _logoCache = new Dictionary<Bitmap, Bitmap>();

        /// <summary>
        /// These four properties read Settings on every access, with defaults "azul", "tingido",
        /// empty and "luminoso".
        /// </summary>
        public static string AccentId { get { return Settings.Get("tema.cor", "azul"); } }
        public static string BaseId { get { return Settings.Get("tema.fundo", "tingido"); } }
        public static string CustomHex { get { return Settings.Get("tema.personalizada", ""); } }
        public static string StyleId { get { return Settings.Get("tema.estilo", "luminoso"); } }

        /// <summary>
        /// Saves the style first, because Apply reads StyleId back from Settings. The null
        /// customHex makes Apply use the saved custom color.
        /// </summary>
        public static void SetStyle(string id) { Settings.Set("tema.estilo", id); Apply(AccentId, BaseId, null, true, true); }

        /// <summary>
        /// Startup path: applies the saved theme without writing it back or walking forms. Any
        /// exception is logged and leaves Theme as it was.
        /// </summary>
        public static void LoadSaved()
        {
            try
            {
                // migração: instalações antigas passam para o estilo luminoso uma única vez
                if (Settings.Get("tema.v16", "") != "1")
                {
                    // The marker is set after the style, so the forced style happens once and
                    // later SetStyle choices survive restarts.
                    Settings.Set("tema.estilo", "luminoso");
                    Settings.Set("tema.v16", "1");
                }
                // Passing save false avoids rewriting the same values, and restyle false skips the
                // form walk.
                Apply(AccentId, BaseId, CustomHex, false, false);
            }
            catch (Exception ex) { Log.Error("Tema", ex); }
        }

        // ---------------- troca de tema: lógica ----------------
        public static AccentPreset CurrentAccent(string id, string custom)
        {
            // An unreadable custom hex falls through to the preset lookup, where "personalizada"
            // matches nothing, so the result is Accents[0].
            if (id == "personalizada")
            {
                Color c;
                if (TryHex(custom, out c))
                {
                    // a B é derivada da A (tom correlato), como nos presets
                    float hh, s, l;
                    ToHsl(c, out hh, out s, out l);
                    // Example: A #FF0000 (h 0, s 1, l 0.5) gives h 28, s 1, l 0.7, which is B
                    // #FFAD66.
                    Color b = FromHsl((hh + 28f) % 360f, Math.Min(1f, s * 0.9f + 0.1f), Math.Min(0.82f, l + 0.2f));
                    return new AccentPreset { Id = "personalizada", Name = "Personalizada", A = c, B = b };
                }
            }
            // Unknown or empty ids fall back to the first preset.
            return Accents.FirstOrDefault(a => a.Id == id) ?? Accents[0];
        }

        public static void Apply(string accentId, string baseId, string customHex = null, bool save = true, bool restyle = true)
        {
            // A null customHex means the custom color stored in Settings is used.
            AccentPreset ap = CurrentAccent(accentId, customHex ?? CustomHex);
            // instantâneo das cores ANTES da mudança → mapa para reestilizar controles abertos
            Dictionary<int, Func<Color>> map = Snapshot();
            _base = Bases.Any(b => b.Id == baseId) ? baseId : "tingido";
            bool lum; float s; float l;

            // For a fully gray accent ToHsl returns hue 0, so base colors are rotated toward red
            // at low saturation.
            ToHsl(ap.A, out _hue, out s, out l);
            _sat = s < 0.25f ? 0.25f : 1f;
            // _hue, _sat and _base have just changed, and the Base calls below must not return
            // colors cached under the old values.
            _tintCache.Clear();

            // StyleId comes from Settings, so SetStyle must save before calling Apply.
            lum = StyleId == "luminoso";
            Dictionary<string, Color> dv = lum ? DesignLum : Design;

            Theme.Bg = Base(dv["Bg"]); Theme.Bg2 = Base(dv["Bg2"]); Theme.Sidebar = Base(dv["Sidebar"]);
            Theme.Card = Base(dv["Card"]); Theme.Card2 = Base(dv["Card2"]); Theme.CardHover = Base(dv["CardHover"]);
            Theme.Border = Base(dv["Border"]); Theme.BorderHi = Base(dv["BorderHi"]); Theme.Track = Base(dv["Track"]);
            Theme.Fore = Base(dv["Fore"]); Theme.Dim = Base(dv["Dim"]); Theme.Faint = Base(dv["Faint"]);
            // "preto" overrides Bg and Sidebar with pure black rather than using the converted
            // color.
            if (_base == "preto") { Theme.Bg = Color.FromArgb(0, 0, 0); Theme.Sidebar = Color.FromArgb(0, 0, 0); }

            Theme.Lum = lum;
            Theme.Sober = StyleId == "sobrio";
            Color accent = ap.A;
            // In luminoso, the blue preset uses the same fixed blue as DesignLum's BorderHi
            // instead of its own A.
            if (lum && ap.Id == "azul") accent = Theme.Hex("#1F4DFF");
            if (Theme.Sober)
            {
                float h2, s2, l2; ToHsl(accent, out h2, out s2, out l2);
                // Sober style cuts saturation by 18% and clamps lightness to 0.45–0.58; for
                // example, l 0.3 becomes 0.45.
                accent = FromHsl(h2, s2 * 0.82f, Math.Max(0.45f, Math.Min(0.58f, l2)));
            }
            Theme.Accent   = accent;
            Theme.AccentHover = Theme.Mix(accent, Color.White, 0.16);
            // B from the preset is used only in the non-sober, non-luminoso style; otherwise
            // Accent2 is the accent mixed 30% toward white.
            Theme.Accent2  = Theme.Sober ? Theme.Mix(accent, Color.White, 0.3) : lum ? Theme.Mix(accent, Color.White, 0.3) : ap.B;
            Theme.Ice      = Theme.Mix(Theme.Accent2, Color.White, 0.55);
            Theme.Good     = Theme.Hex(Theme.Sober ? "#34C38F" : "#22D39A");
            Theme.Warn     = Theme.Hex(Theme.Sober ? "#E2A33C" : "#F7A928");
            Theme.Bad      = Theme.Hex(Theme.Sober ? "#E5555F" : "#F45B69");
            Theme.Violet   = Theme.Hex(Theme.Sober ? "#8B7CF6" : "#8B5CF6");
            Theme.Gold     = Theme.Hex(_base == "grafite" ? "#F2C14E" : "#FFC21A");

            _tintCache.Clear();
            _logoCache.Clear();
            // Incremented once per Apply, after every Theme color has been set.
            Version++;

            if (save)
            {
                Settings.Set("tema.cor", ap.Id);
                Settings.Set("tema.fundo", _base);
                // Only custom accents overwrite the stored hex; choosing a preset leaves the last
                // custom color saved.
                if (ap.Id == "personalizada") Settings.Set("tema.personalizada", ToHex(ap.A));
                Log.Info("Tema: " + ap.Name + " / " + _base);
            }
            if (restyle) Restyle(map);
        }

        // mapa cor-do-snapshot → nova cor. Funde cores DIFERENTES que tenham o mesmo
        // ARGB antigo (senão a segunda, já repintada, viraria um alvo da primeira)
        private static Dictionary<int, Func<Color>> Snapshot()
        {
            // Each getter reads Theme lazily, so when Restyle invokes it after Apply it returns
            // the new color.
            Dictionary<int, Func<Color>>m = new Dictionary<int, Func<Color>>();
            // The first add for an ARGB wins, so the order of the calls below sets priority when
            // two slots shared a color.
            Action<Color, Func<Color>> add = (c, n) => { int k = c.ToArgb(); if (!m.ContainsKey(k)) m[k] = n; };
            add(Theme.Bg, () => Theme.Bg); add(Theme.Sidebar, () => Theme.Sidebar); add(Theme.Card, () => Theme.Card);
            add(Theme.Card2, () => Theme.Card2); add(Theme.Bg2, () => Theme.Bg2); add(Theme.CardHover, () => Theme.CardHover);
            add(Theme.Fore, () => Theme.Fore); add(Theme.Dim, () => Theme.Dim); add(Theme.Faint, () => Theme.Faint);
            add(Theme.Accent, () => Theme.Accent); add(Theme.Accent2, () => Theme.Accent2); add(Theme.AccentHover, () => Theme.AccentHover); add(Theme.Ice, () => Theme.Ice);
            add(Theme.Good, () => Theme.Good); add(Theme.Warn, () => Theme.Warn); add(Theme.Bad, () => Theme.Bad); add(Theme.Violet, () => Theme.Violet);
            add(Theme.Border, () => Theme.Border); add(Theme.BorderHi, () => Theme.BorderHi); add(Theme.Track, () => Theme.Track);
            // telas pintadas à mão com cores escritas no próprio código
            foreach (string h in new[] { "#0B1528", "#060C19" }) { Color o = T(h); string hv = h; add(o, () => T(hv)); }
            return m;
        }

        static void Restyle(Dictionary<int, Func<Color>> map)
        {
            // Caches are dropped before any form repaints, so the redraws use the new colors.
            Theme.ClearCaches();
            Assets.ClearScaled();
            // Iterates over a copied list of the forms open at this moment.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                try
                {
                    Walk(f, map);
                    IThemed th = f as IThemed;
                    if (th != null) th.ThemeChanged();
                    SetCaption(f);
                    f.Invalidate(true);
                }
                catch (Exception ex) { Log.Warn("Tema: " + ex.Message); }
            }
            // Raised once, after every open form has been processed.
            Changed?.Invoke();
            Anim.WakeAll();
        }

        // percorre a árvore e troca as cores que casam com o snapshot: as propriedades
        // BackColor/ForeColor e os campos Color dos próprios controles (via reflexão)
        static void Walk(Control c, Dictionary<int, Func<Color>> map)
        {
            Func<Color> rep;
            // Matching is by value, so any color that equals an old theme color is replaced,
            // whatever its origin.
            if (map.TryGetValue(c.BackColor.ToArgb(), out rep)) c.BackColor = rep();
            if (map.TryGetValue(c.ForeColor.ToArgb(), out rep)) c.ForeColor = rep();
            // campos Color na hierarquia da classe: DeclaredOnly e subindo até Control
            for (Type t = c.GetType(); t != null && t != typeof(Control); t = t.BaseType)
                foreach (FieldInfo fld in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (fld.FieldType != typeof(Color)) continue;
                    if (fld.IsInitOnly && fld.IsLiteral) continue;
                    // A field that cannot be read or written is silently skipped.
                    try { Color cv = (Color)fld.GetValue(c); if (map.TryGetValue(cv.ToArgb(), out rep)) fld.SetValue(c, rep()); }
                    catch { }
                }
            IThemed th = c as IThemed;
            // Forms are excluded here because Restyle notifies them itself. This call runs before
            // the children below are walked.
            if (th != null && !(c is Form)) th.ThemeChanged();
            foreach (Control x in c.Controls) Walk(x, map);
        }

        public static event Action Changed;

        // barra de título NA COR DO TEMA: o caption da janela não herda o BackColor do form
        // — usa o DWM (Windows 10/11)
        public static void SetCaption(Form f)
        {
            try
            {
                // Without a native handle there is no window to set; nothing is applied.
                if (!f.IsHandleCreated) return;
                int dark = 1;                                             // modo escuro
                // Requests a dark caption with attribute 20, retrying with 19 when the first call
                // returns a non-zero HRESULT.
                if (Native.DwmSetWindowAttribute(f.Handle, 20, ref dark, 4) != 0)
                    Native.DwmSetWindowAttribute(f.Handle, 19, ref dark, 4); // builds antigos
                // Example: Bg #04070E packs to 0x000E0704.
                int rgb = Theme.Bg.R | Theme.Bg.G << 8 | Theme.Bg.B << 16;  // COLORREF (0x00BBGGRR)
                Native.DwmSetWindowAttribute(f.Handle, 35, ref rgb, 4);    // DWMWA_CAPTION_COLOR (Windows 11)
            }
            catch { }
        }

        // ---------------- mecânica de tintura ----------------
        public static Color T(string hex)
        {
            // Lets hand-coded hex colors follow the theme, and shares Base's cache.
            return Base(Theme.Hex(hex));
        }
        // cor-base: a cor de design convertida para a matiz/fundo atuais, com cache por ARGB
        public static Color Base(Color design)
        {
            // The cache key is the full ARGB of the design color, alpha included.
            int k = design.ToArgb();
            Color c;
            if (_tintCache.TryGetValue(k, out c)) return c;
            c = ConvertColor(design, _base, _hue, _sat);
            _tintCache[k] = c;
            return c;
        }
        public static Color Preview(string baseId, string designHex)
        {
            Color c = ConvertColor(Theme.Hex(designHex), baseId, _hue, _sat);
            // Bypasses the cache and uses the given base with the current hue. It reproduces
            // Apply's pure black only for the exact string "#04070E".
            return baseId == "preto" && designHex == "#04070E" ? Color.Black : c;
        }
        // preto/grafite: quase neutros (pouca saturação; os tons escuros ficam mais escuros
        // ou mais claros); tingido: saturação do tema, atenuada em matizes distantes do azul
        private static Color ConvertColor(Color design, string baseMode, float hue, float satMul)
        {
            float h, s, l;
            ToHsl(design, out h, out s, out l);
            // Lightness above 0.3 counts as bright; such colors keep their lightness in every
            // mode.
            bool bright = l > 0.3f;
            switch (baseMode)
            {
                case "preto":
                    s *= bright ? 0.22f : 0.14f;
                    // Darks get darker: l 0.1 becomes 0.078.
                    if (!bright) l *= 0.78f;
                    break;
                case "grafite":
                    s *= bright ? 0.22f : 0.12f;
                    // Darks get lighter: l 0.1 becomes 0.124.
                    if (!bright) l = l * 1.12f + 0.012f;
                    break;
                default:
                    s *= satMul * (StyleId == "sobrio" ? 0.55f : 1f);
                    // Accents more than 60° away from the design blue lose a further 18% of
                    // saturation.
                    if (Math.Abs(AngleDiff(hue, DesignHue)) > 60f) s *= 0.82f;
                    break;
            }
            // Moves the design hue by the same offset as the accent; for example, with _hue 300, a
            // design hue of 210 becomes 290.
            h = (h - DesignHue + hue + 360f) % 360f;
            return FromHsl(h, Math.Min(1f, s), Math.Min(1f, l));
        }
        /// <summary>
        /// Signed shortest difference in [-180, 180); for example, AngleDiff(10, 350) is 20.
        /// </summary>
        public static float AngleDiff(float a, float b) { return (a - b + 540f) % 360f - 180f; }

        // ícones/logos recoloridos pela matiz do tema (cache por bitmap de origem)
        public static Bitmap Tinted(Bitmap src)
        {
            if (src == null) return null;
            float h = AngleDiff(_hue, DesignHue);
            bool sat = _sat < 1f;
            // Within 2° of the design hue and not desaturated, the source bitmap itself is
            // returned rather than a copy.
            if (Math.Abs(h) < 2f && !sat) return src;
            Bitmap r;
            if (_logoCache.TryGetValue(src, out r)) return r;
            r = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(r)) using (ImageAttributes a = new ImageAttributes())
            {
                // GDI+ multiplies row vectors by the matrix, so this product applies the hue
                // rotation first and the saturation second.
                a.SetColorMatrix(Multiply(HueMatrix(h), SatMatrix(sat ? 0.2f : 1f)));
                g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, a);
            }
            _logoCache[src] = r;
            return r;
        }
        // matriz de matiz (rotação ao redor do eixo do cinza)
        static ColorMatrix HueMatrix(float degrees)
        {
            // The luminance weights 0.213/0.715/0.072 keep grays fixed; at 0° every row reduces to
            // the identity.
            double i = degrees * Math.PI / 180.0, cos = Math.Cos(i), sin = Math.Sin(i);
            return new ColorMatrix(new float[][]
            {
                new float[] { (float)(0.213 + cos * 0.787 + sin * -0.213), (float)(0.213 + cos * -0.213 + sin * 0.143), (float)(0.213 + cos * -0.213 - sin * 0.787), 0, 0 },
                new float[] { (float)(0.715 + cos * -0.715 + sin * -0.715), (float)(0.715 + cos * 0.285 + sin * 0.140), (float)(0.715 + cos * -0.715 + sin * 0.715), 0, 0 },
                new float[] { (float)(0.072 + cos * -0.072 + sin * 0.928), (float)(0.072 + cos * -0.072 - sin * 0.283), (float)(0.072 + cos * 0.928 + sin * 0.072), 0, 0 },
                new float[] { 0, 0, 0, 1, 0 },
                new float[] { 0, 0, 0, 0, 1 }
            });
        }
        static ColorMatrix SatMatrix(float s)
        {
            // s 1 is the identity, s 0 is grayscale by luminance, and Tinted's 0.2 keeps 20% of
            // the color.
            return new ColorMatrix(new float[][]
            {
                new float[] { 0.213f * (1f - s) + s, 0.213f * (1f - s), 0.213f * (1f - s), 0, 0 },
                new float[] { 0.715f * (1f - s), 0.715f * (1f - s) + s, 0.715f * (1f - s), 0, 0 },
                new float[] { 0.072f * (1f - s), 0.072f * (1f - s), 0.072f * (1f - s) + s, 0, 0 },
                new float[] { 0, 0, 0, 1, 0 },
                new float[] { 0, 0, 0, 0, 1 }
            });
        }
        static ColorMatrix Multiply(ColorMatrix p, ColorMatrix q)
        {
            float[][] o = new float[5][];
            for (int i = 0; i < 5; i++)
            {
                o[i] = new float[5];
                // Plain 5×5 product p·q, computed entry by entry.
                for (int j = 0; j < 5; j++) { float s = 0; for (int k = 0; k < 5; k++) s += p[i, k] * q[k, j]; o[i][j] = s; }
            }
            return new ColorMatrix(o);
        }

        // ---------------- HSL ----------------
        public static void ToHsl(Color c, out float h, out float s, out float l)
        {
            // Yields h in [0, 360) and s and l in [0, 1].
            float r = c.R / 255f, g = c.G / 255f, b = c.B / 255f;
            float mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
            l = (mx + mn) / 2f;
            // Gray input reports hue 0 and saturation 0.
            if (mx == mn) { h = 0; s = 0; return; }
            float d = mx - mn; s = l > 0.5f ? d / (2f - mx - mn) : d / (mx + mn);
            // Adding 6 when g < b keeps the red-sector hue positive before scaling by 60.
            if (mx == r) h = (g - b) / d + (g < b ? 6 : 0);
            else if (mx == g) h = (b - r) / d + 2;
            else h = (r - g) / d + 4;
            h *= 60f;
        }
        public static Color FromHsl(float h, float s, float l)
        {
            // Zero or negative saturation gives a gray of the requested lightness.
            if (s <= 0)
            {
                int v = (int)Math.Round(l * 255f);
                return Color.FromArgb(v, v, v);
            }
            float q = l < 0.5f ? l * (1f + s) : l + s - l * s;
            float p = 2f * l - q;
            Func<float, float> hueToRgb = t =>
            {
                // Wraps t back into [0, 1] after the ±1/3 offsets.
                if (t < 0) t += 1; if (t > 1) t -= 1;
                if (t < 1f / 6f) return p + (q - p) * 6 * t;
                if (t < 1f / 2f) return q;
                if (t < 2f / 3f) return p + (q - p) * (2f / 3f - t) * 6;
                return p;
            };
            float hh = h / 360f;
            // Red is sampled at h+120°, green at h and blue at h−120°.
            return Color.FromArgb(Clamp(hueToRgb(hh + 1f / 3f)), Clamp(hueToRgb(hh)), Clamp(hueToRgb(hh - 1f / 3f)));
        }
        /// <summary>
        /// Rounds to the nearest step and clamps to 0–255.
        /// </summary>
        static int Clamp(float v) { return Math.Max(0, Math.Min(255, (int)Math.Round(v * 255f))); }

        // ---------------- cores ----------------
        public static string ToHex(Color c) { return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }
        /// <summary>
        /// Accepts surrounding whitespace and an optional '#', but only exactly 6 hex digits; 3- or
        /// 8-digit forms return false with Color.Empty.
        /// </summary>
        public static bool TryHex(string s, out Color c)
        {
            c = Color.Empty;
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim().TrimStart('#');
            int v;
            if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber, null, out v)) return false;
            c = Theme.Hex(s);
            return true;
        }
    }
}
