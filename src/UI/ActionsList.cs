using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Cylelix.UI
{
    /// <summary>Card de ações recomendadas na visão geral: lista os ajustes sugeridos pela análise com botão de aplicar e acesso direto a todos.</summary>
    public class ActionsList : Card, IAutoHeight
    {
        /// <summary>
        /// One recommended action; OnApply runs when the row's button is clicked. Category must not
        /// be null, because OnPaint upper-cases it without a check.
        /// </summary>
        public class Item
        {
            public string Title, Desc, Category, GlyphChar;
            public Action OnApply;
        }

        /// <summary>
        /// Rebuilt together with _buttons and _rowHover in SetItems and indexed by row.
        /// </summary>
        readonly List<Item> _items = new List<Item>();
        readonly NButton _all;
        readonly List<NButton> _buttons = new List<NButton>();
        /// <summary>
        /// Hover intensity for each row, from 0 to 1, animated in Step; after SetItems its length
        /// equals the item count.
        /// </summary>
        float[] _rowHover = new float[0];
        /// <summary>
        /// Index of the row under the mouse, or -1 for the header, for empty space below the last
        /// row, or when the mouse has left.
        /// </summary>
        int _hoverRow = -1;
        public string EmptyText = "Tudo otimizado! Nenhuma ação pendente.";

        public ActionsList(Action seeAll)
        {
            _all = new NButton("Ver todos", null, ButtonKind.Secondary) { Height = Theme.S(32) };
            _all.Click += (s, e) => seeAll();
            Controls.Add(_all);
            HoverGlow = false;
        }

        int Pad { get { return Theme.S(22); } }
        int RowH { get { return Theme.S(52); } }
        int HeadH { get { return Theme.S(68); } }

        /// <summary>
        /// Reserves the header, the bottom padding and between one and five rows; with no items,
        /// one row is kept for the empty-state banner, and eight items still give HeadH + 5 * RowH
        /// + Pad.
        /// </summary>
        public int HeightFor(int width) { return HeadH + System.Math.Max(1, System.Math.Min(_items.Count, 5)) * RowH + Pad; }

        public void SetItems(IEnumerable<Item> items)
        {
            // Old buttons are detached and disposed before the lists are cleared, so no earlier
            // button stays on the card.
            foreach (var b in _buttons) { Controls.Remove(b); b.Dispose(); }
            _buttons.Clear(); _items.Clear();
            // Only the first five items are kept, matching the row cap in HeightFor.
            foreach (var it in items.Take(5))
            {
                _items.Add(it);
                // Buttons start hidden; Step shows each one once its row's appear value passes
                // 0.7.
                var btn = new NButton("Aplicar", null, ButtonKind.Primary) { Height = Theme.S(30), Visible = false };
                // The handler captures this per-iteration copy, so each button applies its own
                // item.
                var item = it;
                btn.Click += (s, e) => item.OnApply();
                _buttons.Add(btn); Controls.Add(btn);
            }
            // Hover values are reset to the new row count and the entrance timer restarts from
            // now.
            _rowHover = new float[_items.Count];
            _appearStart = Anim.Now;
            PerformLayout();
            Invalidate();
            // The card's height depends on the item count through HeightFor, so the parent and
            // grandparent are asked to lay out again.
            Parent?.PerformLayout(); Parent?.Parent?.PerformLayout();
            Anim.Request(this);
        }

        public void SetBusy(bool busy)
        {
            foreach (var b in _buttons) b.Enabled = !busy;
        }

        float _appearStart;
        /// <summary>
        /// Row i starts 0.08 s after row i - 1 and takes 0.45 s to ease in. For example, row 2 at
        /// 0.2 s gives (0.2 - 0.16) / 0.45 ≈ 0.09 before easing.
        /// </summary>
        float RowAppear(int i) { return Anim.EaseOutCubic((Anim.Now - _appearStart - i * 0.08f) / 0.45f); }

        protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
        {
            // Integer division maps the y position to a row; unscaled, y = 150 gives (150 - 68) /
            // 52 = 1.
            int idx = e.Y < HeadH ? -1 : (e.Y - HeadH) / RowH;
            if (idx >= _items.Count) idx = -1;
            // Animation frames are requested only when the hovered row actually changes.
            if (idx != _hoverRow) { _hoverRow = idx; Anim.Request(this); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(System.EventArgs e) { _hoverRow = -1; Anim.Request(this); base.OnMouseLeave(e); }

        /// <summary>
        /// Returns true while any hover value is still moving or any row is still appearing,
        /// combined with the base card's own step.
        /// </summary>
        public override bool Step(float dt)
        {
            bool again = false;
            for (int i = 0; i < _rowHover.Length; i++)
            {
                float t = i == _hoverRow ? 1 : 0;
                _rowHover[i] = Anim.Approach(_rowHover[i], t, dt, 14);
                again |= _rowHover[i] != t;
            }
            for (int i = 0; i < _buttons.Count; i++)
            {
                float a = RowAppear(i);
                if (!_buttons[i].Visible && a > .7f) _buttons[i].Visible = true;
                again |= a < 1;
            }
            return base.Step(dt) || again;
        }

        protected override void OnLayout(System.Windows.Forms.LayoutEventArgs e)
        {
            // _all is null until the constructor body has run, so a layout triggered before that
            // only runs the base logic.
            if (_all == null) { base.OnLayout(e); return; }
            _all.Width = _all.PreferredWidth;
            _all.Location = new Point(Width - Pad - _all.Width, Pad + Theme.S(4));
            for (int i = 0; i < _buttons.Count; i++)
            {
                var b = _buttons[i];
                // Each button is at least 92 scaled pixels wide, sits 10 px inside the right
                // padding and is centred vertically in its row.
                b.Width = System.Math.Max(b.PreferredWidth, Theme.S(92));
                b.Location = new Point(Width - Pad - b.Width - Theme.S(10), HeadH + i * RowH + (RowH - b.Height) / 2);
            }
            base.OnLayout(e);
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics; Theme.Smooth(g);
            Theme.IconTile(g, new RectangleF(Pad, Pad, Theme.S(40), Theme.S(40)), "bolt", Theme.Accent, 0.7f);
            Theme.Text(g, "Ações recomendadas", Theme.H1, Theme.Fore, new Rectangle(Pad + Theme.S(52), Pad, Width / 2, Theme.S(24)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, "Ajustes que ainda podem melhorar o seu PC", Theme.Small, Theme.Dim, new Rectangle(Pad + Theme.S(52), Pad + Theme.S(22), Width / 2, Theme.S(18)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            // With no items, a green banner with EmptyText fills the first row position and row
            // drawing is skipped.
            if (_items.Count == 0)
            {
                var rr = new RectangleF(Pad, HeadH, Width - Pad * 2, RowH - Theme.S(8));
                Theme.FillRound(g, Theme.A(Theme.Good, 24), rr, Theme.S(12));
                Theme.DrawRound(g, Theme.A(Theme.Good, 70), rr, Theme.S(12));
                Icons.Draw(g, "check", new RectangleF(Pad + Theme.S(16), HeadH + rr.Height / 2 - Theme.S(10), Theme.S(20), Theme.S(20)), Theme.Good, 1f);
                Theme.Text(g, EmptyText, Theme.H2, Theme.Good, new Rectangle(Pad + Theme.S(48), HeadH, Width - Pad * 3, (int)rr.Height), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                return;
            }

            for (int i = 0; i < _items.Count; i++)
            {
                var it = _items[i];
                float a = RowAppear(i);
                // Rows whose entrance has not really started are not drawn at all.
                if (a <= 0.01f) continue;
                int alpha = (int)(255 * a);
                // As a rises to 1, the row slides in from 26 scaled px to the right while its text
                // fades in through alpha.
                float dx = (1 - a) * Theme.Sf(26);
                int y = HeadH + i * RowH;
                var r = new RectangleF(Pad - Theme.S(8) + dx, y + Theme.S(3), Width - Pad * 2 + Theme.S(16) - dx, RowH - Theme.S(6));
                // The guard keeps painting safe if the hover array is shorter than the item list.
                float h = i < _rowHover.Length ? _rowHover[i] : 0;
                // Background alpha grows from 12 to 38 with hover and is scaled by the row's
                // appear value.
                Theme.FillRound(g, Theme.A(Theme.Accent, (int)((12 + 26 * h) * a)), r, Theme.S(12));
                if (h > .01f) Theme.DrawRound(g, Theme.A(Theme.Accent2, (int)(80 * h)), r, Theme.S(12));

                var iconR = new RectangleF(Pad + dx, y + (RowH - Theme.S(34)) / 2f, Theme.S(34), Theme.S(34));
                Theme.IconTile(g, iconR, it.GlyphChar ?? "check", Theme.Mix(Theme.Accent, Theme.Accent2, 0.4 + 0.6 * h), h * 0.8f);

                // Space reserved for the Apply button, with 110 px used when the row has no
                // button.
                int btnW = i < _buttons.Count ? _buttons[i].Width + Theme.S(10) : Theme.S(110);
                string cat = it.Category.ToUpperInvariant();
                int catW = Theme.Measure(cat, Theme.Tiny, int.MaxValue).Width + Theme.S(14);
                int tx = (int)(Pad + Theme.S(50) + dx);
                // Text width is whatever remains after the icon offset, the button, the category
                // pill and the gaps.
                int tw = Width - tx - Pad - btnW - catW - Theme.S(24);

                Theme.Text(g, it.Title, Theme.SmallBold2, Theme.A(Theme.Fore, alpha), new Rectangle(tx, y + Theme.S(9), tw, Theme.S(20)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                Theme.Text(g, it.Desc, Theme.Small, Theme.A(Theme.Dim, alpha), new Rectangle(tx, y + Theme.S(29), tw, Theme.S(18)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                // The category pill appears only once the row is half visible, just left of the
                // button.
                if (a > 0.5f) TweakRow.Pill(g, Width - Pad - btnW - catW - Theme.S(12), y + (RowH - Theme.S(19)) / 2, cat, Theme.Accent2);
            }
        }
    }
}
