/*
 * Dialog that lets the user choose desktop and Start-menu shortcuts, then runs Installer.Install
 * on a worker thread while showing each progress message it reports. The title and the main button
 * use update wording when Installer.IsInstalled is already true at construction. _busy links Go to
 * OnFormClosing so the window cannot close while the install runs. Installed becomes true only
 * after Install returns without throwing.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI
{
    /// <summary>
    /// Instalação no PC: escolhe os atalhos e roda Installer.Install mostrando cada etapa.
    /// Installed fica true só quando a instalação terminou.
    /// </summary>
    public class InstallForm : Form
    {
        /// <summary>
        /// Both shortcut options start checked.
        /// </summary>
        private readonly CheckRow _desktop = new CheckRow("Atalho na Área de Trabalho", null, true);
        private readonly CheckRow _startMenu = new CheckRow("Atalho no Menu Iniciar", null, true);
        private readonly NButton _ok, _later;
        /// <summary>
        /// Read once at construction; the title does not change if the install state changes later.
        /// </summary>
        private readonly string _title = Installer.IsInstalled ? "Atualizar instalação" : "Instalar o IxsaLio";
        private string _msg = "";
        private Color _msgColor = Theme.Dim;
        private bool _busy;

        public bool Installed { get; private set; }

        public InstallForm()
        {
            Text = _title;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Bg; ForeColor = Theme.Fore; Font = Theme.Body;
            DoubleBuffered = true;
            ClientSize = new Size(Theme.S(520), Theme.S(420));
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // Rows stack downward from y = S(150), each as tall as HeightFor reports for the full
            // inner width, with S(10) between them.
            int pad = Theme.S(28), w = ClientSize.Width - pad * 2, y = Theme.S(150);
            foreach (var r in new[] { _desktop, _startMenu })
            {
                r.SetBounds(pad, y, w, r.HeightFor(w));
                y += r.Height + Theme.S(10);
                Controls.Add(r);
            }
            _ok = new NButton(Installer.IsInstalled ? "Atualizar" : "Instalar", "download", ButtonKind.Primary);
            // The main button is anchored to the bottom-right corner, and the other button is
            // placed to its left, sized by its preferred width.
            _ok.SetBounds(ClientSize.Width - pad - Theme.S(160), ClientSize.Height - pad - Theme.S(42), Theme.S(160), Theme.S(42));
            // The returned task is not awaited; Go catches and shows its own errors.
            _ok.Click += (s, e) => Go();
            Controls.Add(_ok);
            _later = new NButton("Agora não", null, ButtonKind.Ghost);
            _later.SetBounds(_ok.Left - Theme.S(8) - _later.PreferredWidth, _ok.Top, _later.PreferredWidth, Theme.S(42));
            _later.Click += (s, e) => Close();
            Controls.Add(_later);
        }

        private void SetMsg(string m, Color c) { _msg = m; _msgColor = c; Invalidate(); }

        private async Task Go()
        {
            _busy = true;
            _ok.Enabled = _later.Enabled = false;
            SetMsg("Instalando...", Theme.Accent2);
            // The checkbox values are read on the UI thread before the worker starts, so the
            // worker never touches the controls.
            bool desktop = _desktop.Checked, startMenu = _startMenu.Checked;
            try
            {
                // Each step reported by the installer is shown while it runs off the UI thread.
                await Task.Run(() => Installer.Install(desktop, startMenu, s => BeginInvoke(new Action(() => SetMsg(s, Theme.Accent2)))));
                Installed = true;
                // Cleared before Close, because OnFormClosing cancels any close while _busy is
                // set.
                _busy = false;
                Close();
            }
            catch (Exception ex)
            {
                // On failure the error is logged and shown, the window stays open, and the finally
                // block re-enables both buttons so the user can retry or leave.
                Log.Error("Instalar no PC", ex);
                SetMsg("Não foi possível instalar: " + ex.Message, Theme.Bad);
            }
            finally
            {
                _busy = false;
                // Runs even after the successful Close, so it skips the buttons once the form has
                // been disposed.
                if (!IsDisposed) _ok.Enabled = _later.Enabled = true;
            }
        }

        /// <summary>
        /// The window stays open while installing: the status callback still posts to it.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Covers every close request, including the title-bar button and the close request
            // from the second button.
            if (_busy) e.Cancel = true;
            base.OnFormClosing(e);
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Themes.SetCaption(this); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            int pad = Theme.S(28), w = ClientSize.Width - pad * 2;
            Theme.Glow(g, new PointF(ClientSize.Width, 0), Theme.S(240), Theme.Accent, 35);
            Theme.IconTile(g, new RectangleF(pad, Theme.S(24), Theme.S(44), Theme.S(44)), "download", Theme.Accent2, 0.5f);
            Theme.Text(g, _title, Theme.Title, Theme.Fore, new Rectangle(pad + Theme.S(58), Theme.S(28), w - Theme.S(58), Theme.S(36)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, "O app vai para Arquivos de Programas (ou para a sua pasta de usuário, se o Windows não deixar) e aparece em Configurações › Aplicativos para desinstalar quando quiser.",
                Theme.Small, Theme.Dim, new Rectangle(pad, Theme.S(84), w, Theme.S(56)), TextFormatFlags.WordBreak);
            // The status line sits just above the buttons; SetMsg repaints it after each change.
            Theme.Text(g, _msg, Theme.Small, _msgColor, new Rectangle(pad, ClientSize.Height - pad - Theme.S(100), w, Theme.S(44)), TextFormatFlags.WordBreak);
        }
    }
}
