/*
 * A labelled single-line input: the control paints an uppercase caption and a rounded frame
 * itself, and hosts a borderless TextBox placed inside that frame. Text and Password pass straight
 * through to the TextBox. Pressing Enter raises Submit, and focus changes trigger a repaint so the
 * frame's border can show focus.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cylelix.UI
{
    public class NField : NControl
    {
        public string Label;
        public event Action Submit;
        readonly TextBox _box = new TextBox();
        public bool Password { get { return _box.UseSystemPasswordChar; } set { _box.UseSystemPasswordChar = value; } }
        public override string Text { get { return _box.Text; } set { _box.Text = value; } }

        public NField(string label)
        {
            Label = label;
            Height = Theme.S(58);
            _box.BorderStyle = BorderStyle.None;
            _box.BackColor = Themes.T("#0B1528"); _box.ForeColor = Theme.Fore; _box.Font = new Font("Segoe UI", 11);
            // Suppressing the key stops Enter from reaching the TextBox; Submit is raised only
            // when it has subscribers.
            _box.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; if (Submit != null) Submit(); } };
            // Repainting is needed because OnPaint picks the border colour and width from
            // _box.Focused.
            _box.GotFocus += (s, e) => Invalidate(); _box.LostFocus += (s, e) => Invalidate();
            Controls.Add(_box);
        }
        /// <summary>
        /// The TextBox sits at y 26 inside the frame drawn from y 18 to 58, inset 16 on each side,
        /// hence Width minus 32.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e) { _box.SetBounds(Theme.S(16), Theme.S(26), Width - Theme.S(32), Theme.S(24)); base.OnLayout(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Smooth(g);
            Theme.Text(g, Label.ToUpperInvariant(), Theme.Tiny, Theme.Faint, new Rectangle(Theme.S(4), 0, Width, Theme.S(16)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // Width - 1 keeps the right-hand stroke inside the control's bounds.
            var r = new RectangleF(0, Theme.S(18), Width - 1, Theme.S(40));
            Theme.FillRound(g, _box.BackColor, r, Theme.S(12));
            Theme.DrawRound(g, _box.Focused ? Theme.Accent2 : Theme.Border, r, Theme.S(12), _box.Focused ? 1.6f : 1f);
        }
    }
}
