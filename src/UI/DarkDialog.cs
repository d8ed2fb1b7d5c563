/*
 * Shows a modal dark-themed message box whose height fits the wrapped text and whose buttons
 * return OK or Cancel. The private constructor measures the text and places the buttons, and Show
 * creates, runs and disposes the form. OnPaint draws the icon, title and body into the space the
 * constructor reserved, so both must use the same offsets.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cylelix.UI
{
    /// <summary>Caixa de mensagem no visual escuro do app: título, texto e um ou dois botões.</summary>
    public class DarkDialog : Form
    {
        readonly string _title, _text;
        readonly bool _danger;
        /// <summary>
        /// Pad and TextLeft are recomputed through Theme.S on every read, and both layout and
        /// painting use them.
        /// </summary>
        int Pad { get { return Theme.S(28); } }
        int TextLeft { get { return Pad + Theme.S(56); } }

        DarkDialog(string title, string text, string ok, string cancel, bool danger, bool owned)
        {
            _title = title; _text = text ?? ""; _danger = danger;
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; MinimizeBox = false;
            // Without an owner (before any window, as in the uninstaller) the taskbar button is
            // the only way back to the dialog.
            ShowInTaskbar = !owned;
            StartPosition = owned ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Bg; ForeColor = Theme.Fore; Font = Theme.Body;
            DoubleBuffered = true;
            KeyPreview = true;

            // The width is fixed and only the height grows, with the text measured at the width
            // left over beside the icon column.
            int w = Theme.S(480), tw = w - TextLeft - Pad;
            int textH = Theme.Measure(_text, Theme.Body, tw).Height;
            // by is the top of the button row: padding, 34 for the title, the text, then a 24 gap;
            // another 38 is reserved below it for the buttons.
            int by = Pad + Theme.S(34) + textH + Theme.S(24);
            ClientSize = new Size(w, by + Theme.S(38) + Pad);

            // Right to left: the main button at the edge, the cancel button before it.
            int x = w - Pad;
            // OK is placed first against the right edge so that the cancel button can be
            // positioned from its left edge, 10 scaled pixels apart.
            var okBtn = new NButton(ok, null, danger ? ButtonKind.Danger : ButtonKind.Primary);
            x -= okBtn.Width;
            okBtn.Location = new Point(x, by);
            okBtn.Click += (s, e) => DialogResult = DialogResult.OK;
            Controls.Add(okBtn);
            if (cancel != null)
            {
                var cancelBtn = new NButton(cancel, null, ButtonKind.Secondary);
                cancelBtn.Location = new Point(x - Theme.S(10) - cancelBtn.Width, by);
                cancelBtn.Click += (s, e) => DialogResult = DialogResult.Cancel;
                Controls.Add(cancelBtn);
            }
        }

        /// <summary>Mostra o diálogo e devolve OK ou Cancel (Esc ou fechar a janela = Cancel).</summary>
        public static DialogResult Show(IWin32Window owner, string title, string text, string ok, string cancel = null, bool danger = false)
        {
            // owner != null decides the centering and whether a taskbar button appears; the using
            // block disposes the form once the modal loop ends.
            using (var d = new DarkDialog(title, text, ok, cancel, danger, owner != null))
                return d.ShowDialog(owner);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // KeyPreview lets the form see Enter and Escape even when a button has focus, and
            // setting DialogResult ends ShowDialog.
            if (e.KeyCode == Keys.Enter) DialogResult = DialogResult.OK;
            else if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel;
            base.OnKeyDown(e);
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Themes.SetCaption(this); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            Color c = _danger ? Theme.Bad : Theme.Accent2;
            Theme.IconTile(g, new RectangleF(Pad, Pad, Theme.S(40), Theme.S(40)), _danger ? "warning" : "info", c, 0.6f);
            Theme.Text(g, _title, Theme.H1, Theme.Fore, new Rectangle(TextLeft, Pad, ClientSize.Width - TextLeft - Pad, Theme.S(26)),
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // The body height takes 96 scaled pixels off the client height, plus the two paddings,
            // which matches the 34, 24 and 38 the constructor added around the text.
            Theme.Text(g, _text, Theme.Body, Theme.Dim, new Rectangle(TextLeft, Pad + Theme.S(34), ClientSize.Width - TextLeft - Pad, ClientSize.Height - Pad * 2 - Theme.S(96)),
                TextFormatFlags.WordBreak);
        }
    }
}
