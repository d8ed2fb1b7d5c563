/*
 * Custom Windows Forms controls that paint themselves: a main action button, a side navigation
 * item, a section heading, a tweak row with an embedded switch, and a check row. Each derives from
 * NControl and draws itself in OnPaint using colours, sizes and fonts from Theme. Hover and press
 * come from the base as HoverT and PressT, and the paint code blends between colours with them.
 * The controls with their own animation override StepMore, moving a private float toward a target
 * and returning true while it has not arrived. TweakRow and CheckRow also implement IAutoHeight,
 * and HeightFor mirrors the vertical layout their OnPaint uses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.ComponentModel;
using Cylelix.Core;

namespace Cylelix.UI
{
    // ================= Botão principal moderno =================
    public class NButton : NControl
    {
        /// <summary>
        /// Picks the paint branch: Primary and Danger get a gradient fill with gloss, Ghost gets
        /// only a hover tint, and any other value is painted as Tonal.
        /// </summary>
        public ButtonKind Kind;
        /// <summary>
        /// Icon name passed to Icons.Draw; when null, no icon is drawn and no room is reserved for
        /// one.
        /// </summary>
        public string GlyphChar;
        /// <summary>
        /// Progress of the hover shine sweep, from 0 to 1; -1 means no sweep is running.
        /// </summary>
        float _shine = -1f;

        public NButton(string text, string glyph = null, ButtonKind kind = ButtonKind.Primary)
        {
            Text = text; GlyphChar = glyph; Kind = kind;
            Cursor = Cursors.Hand; Font = Theme.H2;
            Height = Theme.S(38);
            Width = PreferredWidth;
            BackColor = Color.Transparent;
        }

        /// <summary>
        /// Text width plus S(38) of padding, plus S(24) when there is an icon. At a 1:1 scale, text
        /// 60 wide with an icon gives 60 + 38 + 24 = 122. It is read once in the constructor, so
        /// later text changes do not resize the button.
        /// </summary>
        public int PreferredWidth
        {
            get { return Theme.Measure(Text, Font, int.MaxValue).Width + Theme.S(38) + (GlyphChar != null ? Theme.S(24) : 0); }
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e)
        {
            // Starts a sweep only for the filled kinds; Ghost and Tonal have no shine.
            if (Kind == ButtonKind.Primary || Kind == ButtonKind.Danger) _shine = 0f;
            base.OnMouseEnter(e);
        }
        /// <summary>
        /// Each step adds dt/0.75, so a sweep covers an accumulated dt of 0.75. With dt 0.3 it goes
        /// 0.4, then 0.8, then 1.2; that last value is past 1, so it resets to -1 and returns
        /// false, which ends the sweep.
        /// </summary>
        protected override bool StepMore(float dt)
        {
            if (_shine < 0) return false;
            _shine += dt / 0.75f;
            if (_shine > 1f) { _shine = -1f; return false; }
            return true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Smooth(g);
            // The half-pixel offset places the 1-pixel outline on pixel centres, so antialiasing
            // keeps it sharp. Shrinking by 1.5 keeps the right and bottom edges inside the
            // control.
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            float rad = Theme.Sf(10);
            Color txt = Color.White;
            // Darkening applied while pressed: a PressT of 1 mixes 18% black into the fill.
            float press = PressT * 0.18f;

            using (var path = Theme.Round(r, rad))
            {
                if (Kind == ButtonKind.Primary || Kind == ButtonKind.Danger)
                {
                    Color c1 = Kind == ButtonKind.Primary ? Theme.Accent : Theme.Bad;
                    // Second gradient colour: darkened in Lum, slightly lightened in Sober, and
                    // otherwise Accent2 for Primary or Bad mixed with violet for Danger.
                    Color c2 = Theme.Lum ? Theme.Mix(c1, Color.Black, 0.22) : Theme.Sober ? Theme.Mix(c1, Color.White, 0.1)
                              : (Kind == ButtonKind.Primary ? Theme.Accent2 : Theme.Mix(Theme.Bad, Theme.Violet, 0.35));
                    // Hover lightens by up to 12% white, then press darkens. The order matters:
                    // the press darkening is applied to the already lightened colour.
                    c1 = Theme.Mix(Theme.Mix(c1, Color.White, 0.12 * HoverT), Color.Black, press);
                    c2 = Theme.Mix(Theme.Mix(c2, Color.White, 0.12 * HoverT), Color.Black, press);
                    if (!Enabled) { c1 = Theme.Mix(c1, Theme.Bg, 0.65); c2 = Theme.Mix(c2, Theme.Bg, 0.65); txt = Theme.Faint; }
                    if (Theme.Lum)
                    {
                        // cor sólida + contorno: a luz alta não "lava" a cor
                        using (var b = new LinearGradientBrush(RectangleF.Inflate(r, 1, 1), Theme.Mix(c1, Color.White, 0.1), c2, 90f))
                            g.FillPath(b, path);
                        // A faint white outline, weaker when disabled, keeps the edge visible on
                        // the solid fill.
                        using (var p = new Pen(Color.FromArgb(Enabled ? 70 : 20, 255, 255, 255), 1)) g.DrawPath(p, path);
                    }
                    else
                    using (var b = new LinearGradientBrush(RectangleF.Inflate(r, 1, 1), Theme.Sober ? c2 : c1, Theme.Sober ? c1 : c2,
                                                           Theme.Sober ? 90f : 0f))
                        g.FillPath(b, path);
                    // Gloss on the top half: white fading to transparent, stronger outside Sober
                    // and nearly invisible when disabled.
                    using (var top = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height / 2 + 2),
                             Color.FromArgb(Enabled ? (Theme.Sober ? 18 : 45) : 10, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical))
                    {
                        // Clips to the rounded path so the gloss and shine cannot spill past the
                        // corners. The saved state is restored afterwards so the icon and text are
                        // not clipped.
                        var st = g.Save(); g.SetClip(path, CombineMode.Intersect);
                        g.FillRectangle(top, r.X, r.Y, r.Width, r.Height / 2);
                        if (_shine >= 0 && Enabled && !Theme.Sober)
                        {
                            float t = Anim.EaseInOut(_shine), w = r.Width * 0.35f;
                            // The band starts fully left of the button and ends fully right of it.
                            // With a width of 100, w is 35, so x runs from -35 at t 0 to 135 at t
                            // 1.
                            float x = -w + t * (r.Width + w * 2);
                            using (var path2 = new GraphicsPath())
                            {
                                // A slanted band: the bottom edge spans x to x+w/2 and the top
                                // edge spans x+w/2 to x+w.
                                path2.AddPolygon(new PointF[] { new PointF(x, r.Bottom), new PointF(x + w * 0.5f, r.Y), new PointF(x + w, r.Y), new PointF(x + w * 0.5f, r.Bottom) });
                                using (var sh = new LinearGradientBrush(new RectangleF(x - 1, 0, w + 2, Height), Color.FromArgb(0, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 0f))
                                {
                                    // Both end colours are transparent; the blend peaks at alpha
                                    // 85 in the middle, so the band fades out at both sides.
                                    sh.InterpolationColors = new ColorBlend { Colors = new[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(85, 255, 255, 255), Color.FromArgb(0, 255, 255, 255) }, Positions = new[] { 0f, 0.5f, 1f } };
                                    g.FillPath(sh, path2);
                                }
                            }
                        }
                        g.Restore(st);
                    }
                }
                else if (Kind == ButtonKind.Ghost)
                {
                    // With no hover there is no background at all, only text.
                    if (HoverT > 0.01f)
                        using (var b = new SolidBrush(Theme.A(Theme.Accent, (int)(30 * HoverT)))) g.FillPath(b, path);
                    txt = Enabled ? Theme.Mix(Theme.Dim, Theme.Fore, HoverT) : Theme.Faint;
                }
                else // Tonal
                {
                    // A card tone tinted with 6% accent, rising to 20% at full hover, then
                    // darkened by press.
                    Color c = Theme.Mix(Theme.Mix(Theme.Card2, Theme.Accent, 0.06 + 0.14 * HoverT), Color.Black, press);
                    if (!Enabled) c = Theme.Mix(c, Theme.Bg, 0.5);
                    using (var b = new LinearGradientBrush(RectangleF.Inflate(r, 1, 1), Theme.Mix(c, Color.White, 0.04), c, LinearGradientMode.Vertical))
                        g.FillPath(b, path);
                    // The border moves toward Accent2 on hover; in Lum it is semi-opaque and drawn
                    // thicker.
                    using (var p = new Pen(Theme.Lum ? Theme.A(Theme.Mix(Theme.Accent, Theme.Accent2, 0.6 * HoverT), 190) :
                                                       Theme.Mix(Theme.BorderHi, Theme.Accent2, 0.65 * HoverT), Theme.Lum ? Theme.Sf(1.4f) : 1f))
                        g.DrawPath(p, path);
                    txt = Enabled ? Theme.Mix(Theme.Ice, Color.White, HoverT) : Theme.Faint;
                }
            }

            // The content block width is the text plus the icon allowance; cx centres that block
            // horizontally.
            int tw = Theme.Measure(Text, Font).Width + (GlyphChar != null ? Theme.S(24) : 0);
            int cx = (Width - tw) / 2;
            // Pressing shifts the icon and text down by up to Sf(1).
            int pressY = (int)Math.Round(PressT * Theme.Sf(1));
            if (GlyphChar != null)
            {
                // The 16-pixel icon is vertically centred and follows the press shift; cx then
                // moves past it by the same S(24) that PreferredWidth reserves.
                Icons.Draw(g, GlyphChar, new RectangleF(cx + Theme.S(1), pressY + Height / 2f - Theme.S(8), Theme.S(16), Theme.S(16)), txt, 1f);
                cx += Theme.S(24);
            }
            // The text box runs from cx to the right edge, so text that does not fit is trimmed
            // with an ellipsis.
            Theme.Text(g, Text, Font, txt, new Rectangle(cx, pressY, Width - cx, Height), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }

    // ================= Item de navegação lateral =================
    public class NavButton : NControl
    {
        public string GlyphChar;
        /// <summary>
        /// Optional short text drawn as a gold capsule on the right; null hides it.
        /// </summary>
        public string Badge;
        bool _selected;
        /// <summary>
        /// Every assignment calls Kick, even when the value is unchanged.
        /// </summary>
        public bool Selected { get { return _selected; } set { _selected = value; Kick(); } }
        /// <summary>
        /// Animated selection level from 0 to 1; it drives the colour shift to white.
        /// </summary>
        float _sel;

        public NavButton(string text, string glyph)
        {
            Text = text; GlyphChar = glyph; Height = Theme.S(36);
            Cursor = Cursors.Hand; BackColor = Color.Transparent; Font = Theme.Body;
        }
        protected override bool StepMore(float dt)
        {
            float to = _selected ? 1f : 0f;
            // Moves _sel toward the target at rate 12 and keeps stepping until the two are equal.
            _sel = Anim.Approach(_sel, to, dt, 12);
            return _sel != to;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Smooth(g);
            // The hover highlight is drawn only for an unselected item, inset S(12) on each side.
            if (HoverT > 0.01f && !_selected)
                Theme.FillRound(g, Theme.A(Theme.Ice, (int)(18 * HoverT)), new RectangleF(Theme.S(12), Theme.S(2), Width - Theme.S(24), Height - Theme.S(4)), Theme.S(9));
            // Hovering nudges the icon and text right by up to Sf(2). The (1 - _sel) factor
            // removes the nudge as selection completes.
            float lift = Theme.Sf(2) * HoverT * (1 - _sel);
            Color txt = Theme.Mix(Theme.Mix(Theme.Dim, Theme.Fore, HoverT), Color.White, _sel);
            Color ic = Theme.Mix(Theme.Mix(Theme.Dim, Theme.Ice, HoverT), Color.White, _sel);
            Icons.Draw(g, GlyphChar, new RectangleF(Theme.S(26) + lift, Height / 2f - Theme.Sf(8.5f), Theme.S(17), Theme.S(17)), ic, 1f);
            Theme.Text(g, Text, _selected ? Theme.SmallBold2 : Theme.Body, txt,
                       new Rectangle(Theme.S(54) + (int)lift, 0, Width - Theme.S(64), Height), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            if (Badge != null)
            {
                // Badge width is the text plus S(12). Its right edge sits S(22) from the control
                // edge, and a radius of half its height makes it a capsule.
                int bw = Theme.Measure(Badge, Theme.Tiny).Width + Theme.S(12);
                var br = new RectangleF(Width - Theme.S(22) - bw, Height / 2f - Theme.Sf(8), bw, Theme.S(16));
                Theme.FillRoundGradient(g, br, br.Height / 2, Theme.Mix(Theme.Gold, Color.White, 0.25), Theme.Gold, 0);
                Theme.Text(g, Badge, Theme.Tiny, Theme.Hex("#1A1200"), Rectangle.Round(br), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }

    // ================= Cabeçalho de seção =================
    public class SectionHeader : NControl, IAutoHeight
    {
        public string Sub;
        public SectionHeader(string text, string sub = null) { Text = text; Sub = sub; }
        /// <summary>
        /// Returns a fixed S(36) for the heading chip, plus the subtitle wrapped at the given width
        /// and a S(2) gap when Sub is set.
        /// </summary>
        public int HeightFor(int width)
        {
            int h = Theme.S(36);
            if (!string.IsNullOrEmpty(Sub)) h += Theme.Measure(Sub, Theme.Small, width).Height + Theme.S(2);
            return h;
        }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Smooth(g);
            string upper = Text.ToUpperInvariant();
            int tw = Theme.Measure(upper, Theme.SmallBold).Width;
            int top = Theme.S(12);
            // A chip sized to the uppercased text plus S(32): S(12) leads in to the dot, and the
            // text starts at S(22).
            var chip = new RectangleF(0, top - Theme.S(2), tw + Theme.S(32), Theme.S(22));
            Theme.FillRound(g, Theme.A(Theme.Accent, 34), chip, chip.Height / 2);
            Theme.DrawRound(g, Theme.A(Theme.Accent2, 70), chip, chip.Height / 2, 1);
            var dot = new PointF(chip.X + Theme.S(12), chip.Y + chip.Height / 2);
            Theme.Glow(g, dot, Theme.S(8), Theme.Accent2, 120);
            using (var db = new SolidBrush(Theme.Accent2)) g.FillEllipse(db, dot.X - Theme.S(3), dot.Y - Theme.S(3), Theme.S(6), Theme.S(6));
            Theme.Text(g, upper, Theme.SmallBold, Theme.Mix(Theme.Accent2, Color.White, 0.25),
                       new Rectangle(Theme.S(22), (int)chip.Y, tw + Theme.S(10), (int)chip.Height), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            int lx = (int)chip.Right + Theme.S(10);
            // The trailing line is drawn only if more than 10 pixels remain right of the chip.
            if (Width - lx > 10)
                using (var lb = new LinearGradientBrush(new RectangleF(lx, 0, Width - lx, 2), Theme.A(Theme.Accent, 120), Theme.A(Theme.Accent, 0), 0f))
                    g.FillRectangle(lb, lx, top + Theme.S(9), Width - lx, 1);
            if (!string.IsNullOrEmpty(Sub))
                Theme.Text(g, Sub, Theme.Small, Theme.Dim, new Rectangle(Theme.S(2), Theme.S(36), Width - Theme.S(4), Height - Theme.S(36)), TextFormatFlags.WordBreak);
        }
    }

    // ================= Linha de ajuste =================
    public class TweakRow : NControl, IAutoHeight
    {
        public readonly Tweak Tweak;
        /// <summary>
        /// Raised with the switch's new state when the user toggles it. The row itself does not
        /// apply the tweak.
        /// </summary>
        public event Action<TweakRow, bool> Requested;
        public readonly Toggle Switch = new Toggle();
        float _on;

        public TweakRow(Tweak t)
        {
            Tweak = t;
            Controls.Add(Switch);
            // The switch starts with Busy set; the row never clears it, so whoever owns the row
            // must.
            Switch.Busy = true;
            Switch.Toggled += on =>
            {
                // Copies the handler before the null check so the invocation uses one consistent
                // reference.
                var h = Requested;
                if (h != null) h(this, on);
            };
            // Marks the row as hovered when the pointer moves onto the switch, so the card keeps
            // its hover look over the child control.
            Switch.MouseEnter += (s, e) => { Hover = true; Kick(); };
        }

        int Pad { get { return Theme.S(20); } }
        int IconW { get { return Theme.S(50); } } // ícone + respiro
        /// <summary>
        /// Space left for text: both pads, the icon column, the switch and a S(24) gap. It depends
        /// on Switch.Width, so the switch must already have its size.
        /// </summary>
        int TextWidth(int width) { return width - Pad * 2 - IconW - Switch.Width - Theme.S(24); }

        /// <summary>
        /// Maps known category strings to icon names. Any other category, including a changed
        /// spelling, falls back to "sliders".
        /// </summary>
        string CategoryGlyph
        {
            get
            {
                switch (Tweak.Category)
                {
                    case "Desempenho": return "bolt";
                    case "Jogos": return "gamepad";
                    case "Rede": return "wifi";
                    case "Privacidade": return "shield";
                    case "Serviços": return "gear";
                    case "Windows 11": return "windows";
                    case "Mouse e teclado": return "mouse";
                    default: return "sliders";
                }
            }
        }

        public int HeightFor(int width)
        {
            int dh = Theme.Measure(Tweak.Description, Theme.Body, TextWidth(width)).Height;
            // Pad, a S(24) title line, a S(6) gap, the wrapped description, then Pad. This matches
            // OnPaint, which starts the description at top + S(30).
            return Pad + Theme.S(24) + Theme.S(6) + dh + Pad;
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            // Keeps the switch right-aligned inside the padding and vertically centred whenever
            // the row lays out.
            Switch.Location = new Point(Width - Pad - Switch.Width, (Height - Switch.Height) / 2);
            base.OnLayout(e);
        }
        protected override bool StepMore(float dt)
        {
            // _on follows Switch.Checked at rate 10 and drives every active-state colour in the
            // row.
            float to = Switch.Checked ? 1f : 0f;
            _on = Anim.Approach(_on, to, dt, 10f);
            return _on != to;
        }
        /// <summary>
        /// Restarts the animation after the switch state is changed from code.
        /// </summary>
        public void SyncWithSwitch() { Kick(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Smooth(g);
            // If _on still lags behind the switch, Kick is called so the animation resumes. This
            // catches state changes made without SyncWithSwitch.
            if (Switch.Checked && _on < 1f) Kick(); if (!Switch.Checked && _on > 0) Kick();

            var r = new RectangleF(0, 0, Width - 1, Height - 1);
            // The card border blends toward Accent2 as the row turns on. Its highlight is the
            // larger of hover and 35% of the on level.
            Theme.DrawCard(g, r, Theme.S(14), Theme.Mix(Theme.Accent, Theme.Accent2, _on), Math.Max(HoverT, _on * 0.35f));

            // faixa de status à esquerda (acentuada quando ativo)
            if (_on > 0.01f)
            {
                // A 3-pixel strip at the left edge, inset Sf(14) top and bottom; its opacity
                // scales with _on.
                var full = new RectangleF(Theme.Sf(1), Theme.Sf(14), Theme.Sf(3), Height - Theme.Sf(28));
                using (var b = new LinearGradientBrush(RectangleF.Inflate(full, 0, 1), Theme.A(Theme.Accent2, (int)(255 * _on)), Theme.A(Theme.Accent, (int)(255 * _on)), LinearGradientMode.Vertical))
                    g.FillRectangle(b, full);
                Theme.Glow(g, new PointF(0, Height / 2f), Height * 0.45f, Theme.Accent2, (int)(40 * _on));
            }

            Color iconC = Theme.Mix(Theme.Accent, Theme.Accent2, _on);
            // Above half on, the icon uses Accent2 outright; otherwise it blends from Faint toward
            // the accent with hover.
            Theme.IconTile(g, new RectangleF(Pad, Pad - Theme.S(1), Theme.S(36), Theme.S(36)), CategoryGlyph,
                           _on > 0.5f ? Theme.Accent2 : Theme.Mix(Theme.Faint, iconC, 0.5 + 0.5 * HoverT), 0.25f * _on + 0.3f * HoverT);

            int left = Pad + IconW, top = Pad;
            // Title width is capped at the text column, so the pills start right after the title
            // and never overlap the text area.
            int tw = Math.Min(Theme.Measure(Tweak.Title, Theme.H2).Width, TextWidth(Width));
            Theme.Text(g, Tweak.Title, Theme.H2, Theme.Fore, new Rectangle(left, top, tw + 4, Theme.S(24)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            // pílulas de status
            int rx = left + tw + Theme.S(10);
            // Pills must end at least S(10) left of the switch.
            int maxR = Switch.Left - Theme.S(10);
            var pills = new List<Tuple<string, Color>> {
                Tweak.NeedsRestart ? Tuple.Create("Ao reiniciar", Theme.Warn) : Tuple.Create("Vale na hora", Theme.Good),
                Tuple.Create(Theme.RiskText(Tweak.Risk), Theme.RiskColor(Tweak.Risk))
            };
            if (Tweak.Recommended) pills.Add(Tuple.Create("Recomendado", Theme.Accent2));
            foreach (var p in pills)
            {
                // Stops at the first pill that would not fit, so later pills are dropped in order:
                // timing first, then risk, then Recommended.
                if (rx + Theme.Measure(p.Item1, Theme.Tiny).Width + Theme.S(14) > maxR) break;
                rx = Pill(g, rx, top + Theme.S(3), p.Item1, p.Item2);
            }
            int dtop = top + Theme.S(30);
            Theme.Text(g, Tweak.Description, Theme.Body, Theme.Dim,
                       new Rectangle(Pad + IconW, dtop, TextWidth(Width), Height - dtop - Theme.S(4)), TextFormatFlags.WordBreak);
        }

        /// <summary>
        /// Draws a tinted capsule whose width is the text plus S(14) and returns the x for the next
        /// pill, S(6) further right.
        /// </summary>
        public static int Pill(Graphics g, int x, int y, string text, Color c)
        {
            int w = Theme.Measure(text, Theme.Tiny).Width + Theme.S(14);
            int h = Theme.S(19);
            var r = new RectangleF(x, y, w, h);
            Theme.FillRound(g, Theme.A(c, 34), r, h / 2f); Theme.DrawRound(g, Theme.A(c, 90), r, h / 2f, 1);
            Theme.Text(g, text, Theme.Tiny, Theme.Mix(c, Color.White, 0.15), Rectangle.Round(r), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return x + w + Theme.S(6);
        }
    }

    // ================= Linha com caixa de marcação (pentes) =================
    public class CheckRow : NControl, IAutoHeight
    {
        bool _checked; float _ck;
        public string Title; public string Desc; public object Item;
        public event Action<CheckRow> CheckedChanged;
        /// <summary>
        /// Setting Checked raises CheckedChanged on every assignment, even if the value is the
        /// same.
        /// </summary>
        public bool Checked { get { return _checked; } set { _checked = value; Kick(); var h = CheckedChanged; if (h != null) h(this); } }
        /// <summary>
        /// Text drawn large and right-aligned in the reserved right column; SetRight updates it and
        /// repaints.
        /// </summary>
        public string RightText = ""; public Color RightColor = Theme.Dim;

        public CheckRow(string title, string desc, bool isChecked)
        {
            // Sets the field directly, so no event fires at construction, and _ck starts at its
            // final value so there is no opening animation.
            Title = title; Desc = desc; _checked = isChecked; _ck = isChecked ? 1 : 0;
            Cursor = Cursors.Hand;
        }
        int Pad { get { return Theme.S(18); } }
        int RightW { get { return Theme.S(170); } }
        int TextLeft { get { return Pad + Theme.S(40); } }
        /// <summary>
        /// Text column between the checkbox area and the S(170) right column.
        /// </summary>
        int TextW(int width) { return width - TextLeft - RightW - Pad; }

        public int HeightFor(int width)
        {
            int dh = string.IsNullOrEmpty(Desc) ? 0 : Theme.Measure(Desc, Theme.Small, TextW(width)).Height + Theme.S(2);
            // Pad, a S(22) title line, the optional description with a S(2) gap, then Pad. OnPaint
            // draws the description at Pad + S(22) to match.
            return Pad + Theme.S(22) + dh + Pad;
        }
        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // A click toggles only when the row is enabled, and it goes through the setter so the
            // event fires.
            if (Enabled) Checked = !Checked;
        }
        public void SetRight(string text, Color c) { RightText = text; RightColor = c; Invalidate(); }

        protected override bool StepMore(float dt)
        {
            float to = _checked ? 1f : 0f;
            // Rate 18, faster than the other rows, so the checkbox fill reacts quickly.
            _ck = Anim.Approach(_ck, to, dt, 18f);
            return _ck != to;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Smooth(g);
            var r = new RectangleF(0, 0, Width - 1, Height - 1);
            Theme.DrawCard(g, r, Theme.S(14), Theme.Accent, HoverT);
            float bs = Theme.Sf(22);
            var b = new RectangleF(Pad, Height / 2f - bs / 2, bs, bs);
            if (_ck > 0.01f)
            {
                Theme.Glow(g, new PointF(b.X + bs / 2, b.Y + bs / 2), bs * 1.1f, Theme.Accent2, (int)(70 * _ck));
                // The fill grows from 40% of the box at _ck 0 (each side is inset by 0.3 of the
                // size) to the full box at _ck 1.
                var inner = RectangleF.Inflate(b, -(1 - _ck) * bs * 0.3f, -(1 - _ck) * bs * 0.3f);
                Theme.FillRoundGradient(g, inner, Theme.Sf(7), Theme.A(Enabled ? Theme.Accent : Theme.Faint, (int)(255 * _ck)), Theme.A(Enabled ? Theme.Accent2 : Theme.Faint, (int)(255 * _ck)), 45f);
                if (_ck > 0.4f)
                {
                    // The tick starts once _ck passes 0.4, and t rescales 0.4 to 1 into 0 to 1.
                    float t = Anim.Clamp01((_ck - 0.4f) / 0.6f);
                    var p1 = new PointF(b.X + bs * 0.26f, b.Y + bs * 0.52f);
                    var p2 = new PointF(b.X + bs * 0.43f, b.Y + bs * 0.69f);
                    var p3 = new PointF(b.X + bs * 0.75f, b.Y + bs * 0.33f);
                    using (var pen = new Pen(Color.White, Theme.Sf(2.2f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    {
                        // The first 45% of t draws the short stroke from p1 to p2, and the rest
                        // extends the long stroke. At _ck 0.7, t is 0.5, so the second stroke is
                        // about 9% drawn.
                        if (t < 0.45f) g.DrawLine(pen, p1, Lerp(p1, p2, t / 0.45f));
                        else g.DrawLines(pen, new[] { p1, p2, Lerp(p2, p3, (t - 0.45f) / 0.55f) });
                    }
                }
            }
            else Theme.DrawRound(g, Theme.Mix(Theme.Faint, Theme.Accent2, HoverT), b, Theme.Sf(7), Theme.Sf(1.6f));

            Theme.Text(g, Title, Theme.H2, Enabled ? Theme.Fore : Theme.Faint,
                       new Rectangle(TextLeft, Pad - Theme.S(2), TextW(Width), Theme.S(24)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            if (!string.IsNullOrEmpty(Desc))
                Theme.Text(g, Desc, Theme.Small, Theme.Dim, new Rectangle(TextLeft, Pad + Theme.S(22), TextW(Width), Height - Pad - Theme.S(22)), TextFormatFlags.WordBreak);
            Theme.Text(g, RightText, Theme.H1, RightColor, new Rectangle(Width - Pad - RightW, 0, RightW, Height), TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
        /// <summary>
        /// Linear interpolation between two points; t of 0 gives a and t of 1 gives b.
        /// </summary>
        static PointF Lerp(PointF a, PointF b, float t) { return new PointF(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t); }
    }
}
