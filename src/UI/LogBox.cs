/*
 * Card that hosts a read-only multi-line console text box on a dark rounded background, with a
 * fixed height and appending that works from any thread.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Cylelix.UI
{
    public class LogBox : Card, IAutoHeight
    {
        public readonly TextBox Box = new TextBox();
        public int BoxHeight = Theme.S(200);
        static Color ConsoleBg => Themes.T("#060C19");
        public LogBox()
        {
            // The padding keeps the docked text box inside the rounded frame painted by OnPaint.
            Padding = new Padding(Theme.S(16));
            HoverGlow = false;
            Box.Multiline = true; Box.ReadOnly = true; Box.ScrollBars = ScrollBars.Vertical;
            Box.BorderStyle = BorderStyle.None;
            Box.BackColor = ConsoleBg; Box.ForeColor = Theme.Ice;
            Box.Font = Theme.Mono; Box.Dock = DockStyle.Fill; Box.WordWrap = true;
            Controls.Add(Box);
        }
        public int HeightFor(int width) { return BoxHeight; }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Smooth(g);
            var rect = new RectangleF(0, 0, Width - 1, Height - 1);
            // The frame uses the same color as the text box, so the two blend.
            Theme.FillRound(g, ConsoleBg, rect, Radius);
            Theme.DrawRound(g, Theme.Border, rect, Radius, 1);
        }
        public void Append(string line)
        {
            if (IsDisposed) return;
            // Calls from other threads are posted to the UI thread; if BeginInvoke throws, the
            // line is dropped.
            if (InvokeRequired) { try { BeginInvoke((System.Action)(() => Append(line))); } catch { } return; }
            // Past 200000 characters the whole text is cleared before appending, which bounds its
            // size.
            if (Box.TextLength > 200000) Box.Clear();
            Box.AppendText(line + System.Environment.NewLine);
        }
    }
}
