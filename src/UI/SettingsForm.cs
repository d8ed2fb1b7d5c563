/*
 * Builds the settings dialog and two helper types: a tabbed form, a clickable avatar control and a
 * modal password-change dialog. The form stacks three panels (account, appearance, animations) in
 * the same area, and ShowTab keeps exactly one of them visible. Name, photo and photo-removal
 * saves all go through SaveAsync, which runs Account.SaveProfile off the UI thread and reports
 * back through a shared message that PaintAccount draws. The animation rows act as a radio group
 * guarded by _updating. DoLogout sets LoggedOut before closing so the owner can read it after the
 * dialog returns.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI
{
    /// <summary>
    /// Configurações do Cylelix: foto e nome na conta, aparência, animações e a licença (remover/sair).
    /// </summary>
    public class SettingsForm : Form
    {
        private readonly NButton _tabAccount, _tabAnim, _tabLook;
        /// <summary>
        /// All three panels get the same bounds below the tab buttons, and only their visibility
        /// changes between tabs.
        /// </summary>
        private readonly Panel _account = new BufferedPanel(), _anim = new BufferedPanel(), _look = new BufferedPanel();
        private readonly AvatarView _avatar;
        private readonly NField _name;
        private readonly ThemePicker _picker = new ThemePicker();
        /// <summary>
        /// Rows are in the same order as _values, so a row's index picks the setting string passed
        /// to Anim.SetMode.
        /// </summary>
        private readonly CheckRow[] _rows;
        /// <summary>
        /// Setting strings matched by index to _rows; Anim.SettingValue is looked up here to choose
        /// the row checked at start.
        /// </summary>
        private readonly string[] _values = { "auto", "completas", "leves", "desligadas" };
        private readonly LicenseInfo _lic;
        /// <summary>
        /// Status text drawn at the bottom of the account panel; it changes only through SetMsg,
        /// together with _msgColor.
        /// </summary>
        private string _msg = "";
        private Color _msgColor = Theme.Dim;
        /// <summary>
        /// Guard for SelectAnim: it assigns Checked on every row, and if that raises CheckedChanged
        /// the handler would run again; the flag makes those nested calls return at once.
        /// </summary>
        private bool _updating;
        /// <summary>
        /// Y position of the info card on the animations tab, known only after the rows are
        /// stacked, so PaintAnim reads it from here.
        /// </summary>
        private readonly int _animInfoTop;

        /// <summary>
        /// Set only in DoLogout, after the user confirms and Account.Logout returns.
        /// </summary>
        public bool LoggedOut { get; private set; }

        public SettingsForm()
        {
            Text = "Configurações";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Bg; ForeColor = Theme.Fore; Font = Theme.Body;
            DoubleBuffered = true;
            // All sizes go through Theme.S with AutoScaleMode off, so WinForms adds no scaling of
            // its own on top.
            ClientSize = new Size(Theme.S(640), Theme.S(780));
            // If icon extraction throws, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // Uses the main window's license when there is one, otherwise the saved one; the
            // result can be null, hence the null checks on _lic further down.
            _lic = Ui.Main?.License ?? MachineId.CheckSaved();

            // cw is the content width between the two side margins, e.g. 640 - 2·28 = 584 before
            // scaling.
            int pad = Theme.S(28), cw = ClientSize.Width - pad * 2;

            _tabAccount = new NButton("Minha conta", "user", ButtonKind.Primary);
            _tabLook = new NButton("Aparência", "palette", ButtonKind.Secondary);
            _tabAnim = new NButton("Animações", "bolt", ButtonKind.Secondary);
            // Tab buttons run left to right, each sized to its preferred width and placed 8 units
            // after the previous one's right edge.
            _tabAccount.SetBounds(pad, Theme.S(86), _tabAccount.PreferredWidth, Theme.S(38));
            _tabLook.SetBounds(_tabAccount.Right + Theme.S(8), Theme.S(86), _tabLook.PreferredWidth, Theme.S(38));
            _tabAnim.SetBounds(_tabLook.Right + Theme.S(8), Theme.S(86), _tabAnim.PreferredWidth, Theme.S(38));
            // These indexes must match the arrays in ShowTab: 0 account, 1 appearance, 2
            // animations (not the order the panel fields are declared in).
            _tabAccount.Click += (s, e) => ShowTab(0);
            _tabLook.Click += (s, e) => ShowTab(1);
            _tabAnim.Click += (s, e) => ShowTab(2);
            Controls.Add(_tabAccount); Controls.Add(_tabLook); Controls.Add(_tabAnim);

            foreach (var p in new[] { _account, _anim, _look })
            {
                // Panels start at y 140 and stop 80 above the bottom, leaving that strip for the
                // Close and memory buttons.
                p.SetBounds(0, Theme.S(140), ClientSize.Width, ClientSize.Height - Theme.S(140) - Theme.S(80));
                p.BackColor = Theme.Bg;
                Controls.Add(p);
            }

            // ---------------- aba Minha conta
            _avatar = new AvatarView { DisplayName = Account.DisplayName(_lic) };
            _avatar.SetBounds(pad, Theme.S(8), Theme.S(116), Theme.S(116));
            _avatar.Click += (s, e) => PickPhoto();
            _account.Controls.Add(_avatar);

            // Column to the right of the 116-wide avatar; PaintAccount uses the same offset for
            // the name and subtitle.
            int bx = pad + Theme.S(140);
            var photo = new NButton("Trocar foto", "camera", ButtonKind.Secondary);
            photo.SetBounds(bx, Theme.S(76), photo.PreferredWidth, Theme.S(36));
            photo.Click += (s, e) => PickPhoto();
            _account.Controls.Add(photo);

            var remove = new NButton("Remover", null, ButtonKind.Ghost);
            remove.SetBounds(photo.Right + Theme.S(6), Theme.S(76), remove.PreferredWidth, Theme.S(36));
            // Removal sends no name and no image, only removeAvatar = true; the task is discarded
            // because SaveAsync catches its own errors and reports them.
            remove.Click += (s, e) => _ = SaveAsync(null, null, true, "Foto removida.");
            _account.Controls.Add(remove);

            // Starts with the saved name, then the license customer name, then empty.
            _name = new NField("Como quer ser chamado") { Text = Account.SavedName ?? _lic?.Customer ?? "" };
            _name.SetBounds(pad, Theme.S(148), cw - Theme.S(140), _name.Height);
            // Pressing Enter in the field and clicking Save both run SaveName.
            _name.Submit += () => SaveName();
            _account.Controls.Add(_name);
            var save = new NButton("Salvar", "check", ButtonKind.Primary);
            save.SetBounds(pad + cw - Theme.S(128), Theme.S(166), Theme.S(128), Theme.S(40));
            save.Click += (s, e) => SaveName();
            _account.Controls.Add(save);

            // Row for the password and sign-out buttons, below the license card that PaintAccount
            // draws between y 226 and 298.
            int ay = Theme.S(318);
            // The password button exists only for a logged-in online account; otherwise the row
            // holds just the right-hand button.
            if (Account.Enabled && Account.LoggedIn)
            {
                var pass = new NButton("Trocar senha", "lock", ButtonKind.Secondary);
                pass.SetBounds(pad, ay, pass.PreferredWidth, Theme.S(40));
                pass.Click += (s, e) =>
                {
                    using (var pf = new PasswordForm()) if (pf.ShowDialog(this) == DialogResult.OK) SetMsg("Senha alterada.", Theme.Good);
                };
                _account.Controls.Add(pass);
            }
            // Label uses the same Enabled && LoggedIn test as DoLogout, so the button text and the
            // confirmation text always agree.
            var signOut = new NButton(Account.Enabled && Account.LoggedIn ? "Sair da conta" : "Remover licença deste PC", "logout", ButtonKind.Danger);
            // Right-aligned: its right edge sits on the content's right margin.
            signOut.SetBounds(pad + cw - signOut.PreferredWidth, ay, signOut.PreferredWidth, Theme.S(40));
            signOut.Click += (s, e) => DoLogout();
            _account.Controls.Add(signOut);
            _account.Paint += PaintAccount;

            // ---------------- aba Aparência
            _picker.SetBounds(pad, Theme.S(4), cw, Theme.S(500));
            _look.Controls.Add(_picker);

            var back = new NButton("Voltar ao padrão (Azul Cylelix)", "undo", ButtonKind.Ghost);
            back.Location = new Point(pad - Theme.S(12), _picker.Bottom + Theme.S(8));
            back.Width = back.PreferredWidth;
            back.Click += (s, e) => Themes.Apply("azul", "tingido", null, true, true);
            _look.Controls.Add(back);

            var sLum = new NButton("Luminoso", "bolt", ButtonKind.Secondary);
            var sSob = new NButton("Sóbrio", null, ButtonKind.Secondary);
            var sNeon = new NButton("Neon", null, ButtonKind.Secondary);
            // Each style button paired with its id; mark makes the one equal to Themes.StyleId
            // Primary and the others Secondary, and runs again after every click.
            var styles = new[] { Tuple.Create(sLum, "luminoso"), Tuple.Create(sSob, "sobrio"), Tuple.Create(sNeon, "neon") };
            Action mark = () =>
            {
                foreach (var s in styles) { s.Item1.Kind = Themes.StyleId == s.Item2 ? ButtonKind.Primary : ButtonKind.Secondary; s.Item1.Invalidate(); }
            };
            mark();
            int rx = pad + cw;
            // Laid out right to left from the content's right edge: Neon ends at pad + cw and each
            // earlier button sits 8 units left of the next, all on the back button's row.
            for (int i = styles.Length - 1; i >= 0; i--)
            {
                // id is declared inside the loop, so each click handler captures its own style id.
                var b = styles[i].Item1; string id = styles[i].Item2;
                b.Width = b.PreferredWidth; rx -= b.Width;
                b.SetBounds(rx, back.Top, b.Width, Theme.S(36)); rx -= Theme.S(8);
                b.Click += (s, e) => { Themes.SetStyle(id); mark(); };
            }
            _look.Controls.Add(sLum); _look.Controls.Add(sSob); _look.Controls.Add(sNeon);

            // ---------------- aba Animações
            string auto = (Anim.AutoMode == AnimMode.Full) ? "completas" : "leves";
            _rows = new[]
            {
                new CheckRow("Automático (recomendado)", "O Cylelix escolhe pelo seu PC. Neste computador: animações " + auto + ".", false),
                new CheckRow("Completas", "Brilhos, partículas e movimento. Pausam sozinhas quando o Cylelix não está em foco.", false),
                new CheckRow("Leves", "Só transições curtas, sem partículas nem movimento de fundo. Ideal para PCs mais simples.", false),
                new CheckRow("Desligadas", "Nenhuma animação. O máximo de leveza.", false),
            };
            int ay2 = Theme.S(42);
            // IndexOf gives -1 for an unknown saved value, and Math.Max turns that into 0, so
            // Automatic is checked.
            int cur = Math.Max(0, Array.IndexOf(_values, Anim.SettingValue));
            for (int i = 0; i < _rows.Length; i++)
            {
                var row = _rows[i];
                row.Checked = i == cur;
                // Each row's height comes from HeightFor at the content width, and rows are
                // stacked with a 10-unit gap.
                row.SetBounds(pad, ay2, cw, row.HeightFor(cw));
                ay2 += row.Height + Theme.S(10);
                row.CheckedChanged += SelectAnim;
                _anim.Controls.Add(row);
            }
            _animInfoTop = ay2 + Theme.S(8);   // os cartões de informação têm tamanho fixo
            _anim.Paint += PaintAnim;

            var close = new NButton("Fechar", null, ButtonKind.Secondary);
            close.SetBounds(ClientSize.Width - pad - Theme.S(130), ClientSize.Height - pad - Theme.S(40), Theme.S(130), Theme.S(40));
            close.Click += (s, e) => Close();
            Controls.Add(close);

            var trim = new NButton("Liberar memória do Cylelix", "memory", ButtonKind.Ghost);
            trim.Location = new Point(pad - Theme.S(12), close.Top);
            // After trimming, the animations panel is repainted so the RAM figure that PaintAnim
            // reads refreshes; the confirmation goes to the account panel's message.
            trim.Click += (s, e) => { MainForm.TrimSelf(false); _anim.Invalidate(); SetMsg("Memória do Cylelix liberada.", Theme.Good); };
            Controls.Add(trim);

            ShowTab(0);
        }

        /// <summary>
        /// tab must be 0, 1 or 2; any other value hides all panels in the loop and then throws at
        /// ps[tab].
        /// </summary>
        public void ShowTab(int tab)
        {
            Panel[] ps = { _account, _look, _anim };
            NButton[] ns = { _tabAccount, _tabLook, _tabAnim };
            for (int i = 0; i < 3; i++)
            {
                ps[i].Visible = i == tab;
                ns[i].Kind = i == tab ? ButtonKind.Primary : ButtonKind.Secondary;
                ns[i].Invalidate();
            }
            // Raises the visible panel above its siblings that share the same bounds.
            ps[tab].BringToFront();
        }

        /// <summary>
        /// Repaints only the account panel, so a message set while another tab is open shows when
        /// the user returns to it.
        /// </summary>
        private void SetMsg(string m, Color c) { _msg = m; _msgColor = c; _account.Invalidate(); }

        /// <summary>
        /// Example: clicking "Leves" (index 2) unchecks the other rows, calls Anim.SetMode("leves")
        /// and logs the chosen value next to the mode that actually results.
        /// </summary>
        private void SelectAnim(CheckRow row)
        {
            if (_updating) return;
            _updating = true;
            foreach (var r in _rows) r.Checked = r == row;
            _updating = false;
            // Math.Max keeps the index at 0 if the row is not found in _rows.
            int idx = Math.Max(0, Array.IndexOf(_rows, row));
            Anim.SetMode(_values[idx]);
            Log.Info("Animações: " + _values[idx] + " (efetivo: " + Anim.Mode + ")");
        }

        /// <summary>
        /// The chosen file goes to Account.MakeAvatar; if that throws, its message is shown in the
        /// error colour and nothing is saved.
        /// </summary>
        private void PickPhoto()
        {
            using (var dlg = new OpenFileDialog
            {
                Title = "Escolha sua foto",
                Filter = "Imagens|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp|Todos os arquivos|*.*",
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string b64;
                try { b64 = Account.MakeAvatar(dlg.FileName); }
                catch (Exception ex) { SetMsg(ex.Message, Theme.Bad); return; }
                // Saves with only the avatar string set; the name stays untouched.
                _ = SaveAsync(null, b64, false, "Foto atualizada.");
            }
        }

        /// <summary>
        /// Trims first, so " A " becomes "A" and is rejected by the two-letter rule. The avatar's
        /// DisplayName changes before the save finishes, so it keeps the new name even if the
        /// upload fails.
        /// </summary>
        private async Task SaveName()
        {
            string n = _name.Text.Trim();
            if (n.Length < 2) { SetMsg("Digite pelo menos 2 letras.", Theme.Bad); return; }
            _avatar.DisplayName = n;
            await SaveAsync(n, null, false, "Nome salvo.");
        }

        /// <summary>
        /// Each caller fills only one of name, avatar or removeAvatar. SaveProfile runs on a pool
        /// thread, and the await resumes on the UI thread, where Pop and SetMsg update controls.
        /// </summary>
        private async Task SaveAsync(string name, string avatar, bool removeAvatar, string ok)
        {
            SetMsg("Salvando...", Theme.Accent2);
            try
            {
                await Task.Run(() => Account.SaveProfile(name, avatar, removeAvatar));
                _avatar.Pop();
                SetMsg(ok + (Account.Enabled && Account.LoggedIn ? " Sincronizado com a sua conta." : ""), Theme.Good);
            }
            catch (Exception ex) { _avatar.Pop(); SetMsg("Salvo neste PC. Não deu para enviar à conta agora: " + ex.Message, Theme.Warn); }
        }

        private void DoLogout()
        {
            // Same test the constructor used for the button label; nothing happens unless the user
            // confirms.
            bool account = Account.Enabled && Account.LoggedIn;
            if (!Ui.Confirm(account ? "Sair da conta" : "Remover licença",
                    account ? "Você vai sair da sua conta neste PC. Para usar o Cylelix de novo, é só entrar com e-mail e senha."
                            : "A licença deste PC será removida. Para usar de novo, será preciso ativar.",
                    account ? "Sair" : "Remover", danger: true)) return;
            Account.Logout();
            LoggedOut = true;
            Close();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Caption theming needs a window handle, so it runs once the handle exists.
            Themes.SetCaption(this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            int pad = Theme.S(28), cw = ClientSize.Width - pad * 2;
            // Glow centred on the top-right corner, behind the header text above the tabs.
            Theme.Glow(g, new PointF(ClientSize.Width, 0), Theme.S(240), Theme.Accent, 35);
            Theme.Text(g, "CONFIGURAÇÕES", Theme.Tiny, Theme.Accent2, new Rectangle(pad, Theme.S(26), cw, Theme.S(16)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, "IxsaLio", Theme.Title, Theme.Fore, new Rectangle(pad, Theme.S(42), cw, Theme.S(34)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        private void PaintAccount(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            int pad = Theme.S(28), cw = ClientSize.Width - pad * 2;
            int bx = pad + Theme.S(140), bw = ClientSize.Width - bx - pad;
            Theme.Text(g, Account.DisplayName(_lic), Theme.H1, Theme.Fore, new Rectangle(bx, Theme.S(14), bw, Theme.S(26)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // Three cases: logged in shows the saved email (or a fallback) as connected; otherwise
            // a valid license shows key activation; otherwise no license.
            string sub = Account.Enabled && Account.LoggedIn ? ((Online.SavedEmail ?? "Conta Cylelix") + "  ·  conectado")
                      : (_lic != null && _lic.Valid ? "Ativado por chave neste PC" : "Sem licença");
            Theme.Text(g, sub, Theme.Small, Theme.Dim, new Rectangle(bx, Theme.S(40), bw, Theme.S(20)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            var info = new RectangleF(pad, Theme.S(226), cw, Theme.S(72));
            Theme.DrawCard(g, info, Theme.S(14), Theme.Accent, 0.15f);
            Theme.IconTile(g, new RectangleF(info.X + Theme.S(16), info.Y + Theme.S(16), Theme.S(40), Theme.S(40)), "key", Theme.Accent2, 0.4f);
            string kind = _lic != null && _lic.Technician ? "Técnico / loja (qualquer PC)" : "Licença para este PC";
            // Expiry is shown in local time as dd/MM/yyyy; a null license or a missing expiry
            // shows "vitalícia".
            string val = _lic != null && _lic.Expires.HasValue ? "até " + _lic.Expires.Value.ToLocalTime().ToString("dd/MM/yyyy") : "vitalícia";
            Theme.Text(g, kind, Theme.SmallBold2, Theme.Fore, new Rectangle((int)info.X + Theme.S(68), (int)info.Y + Theme.S(15), cw - Theme.S(80), Theme.S(20)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, "Validade: " + val + "  ·  ID do PC: " + MachineId.Current, Theme.Small, Theme.Dim, new Rectangle((int)info.X + Theme.S(68), (int)info.Y + Theme.S(38), cw - Theme.S(80), Theme.S(20)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            // WordBreak lets long error messages wrap inside the 40-unit box.
            Theme.Text(g, _msg, Theme.Small, _msgColor, new Rectangle(pad, Theme.S(372), cw, Theme.S(40)), TextFormatFlags.WordBreak);
        }

        private void PaintAnim(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            int pad = Theme.S(28), cw = ClientSize.Width - pad * 2;
            Theme.Text(g, "Escolha quanto efeito visual o Cylelix usa. Não muda as otimizações, só o visual do app. Vale na hora.",
                Theme.Small, Theme.Dim, new Rectangle(pad, Theme.S(8), cw, Theme.S(30)), TextFormatFlags.WordBreak);
            var card = new RectangleF(pad, _animInfoTop, cw, Theme.S(88));
            Theme.DrawCard(g, card, Theme.S(14), Theme.Good, 0.2f);
            Theme.IconTile(g, new RectangleF(card.X + Theme.S(16), card.Y + Theme.S(16), Theme.S(36), Theme.S(36)), "bolt", Theme.Good, 0.4f);
            // Working set read on every paint and converted with integer division, e.g.
            // 157,286,400 bytes / 1,048,576 = 150 MB; any failure leaves 0.
            long mb = 0; try { using (var p = System.Diagnostics.Process.GetCurrentProcess()) mb = p.WorkingSet64 / 1048576; } catch { }
            Theme.Text(g, "Economia automática ligada", Theme.SmallBold2, Theme.Fore, new Rectangle((int)card.X + Theme.S(64), (int)card.Y + Theme.S(14), cw - Theme.S(80), Theme.S(20)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, "Em segundo plano (ex.: jogando) as animações param. Minimizado, o Cylelix para de medir o PC e devolve a memória ao Windows. Uso agora: " + mb + " MB de RAM.",
                Theme.Small, Theme.Dim, new Rectangle((int)card.X + Theme.S(64), (int)card.Y + Theme.S(36), cw - Theme.S(80), Theme.S(48)), TextFormatFlags.WordBreak);
        }
    }

    /// <summary>Foto de perfil — clicável, com anel girando e halo.</summary>
    public class AvatarView : NControl
    {
        /// <summary>
        /// Public field with no setter logic, so changing it does not repaint by itself.
        /// </summary>
        public string DisplayName = "";
        /// <summary>
        /// _spin is the ring gradient angle in degrees; _pop runs from 0 to 1, and 1 means no pop
        /// in progress.
        /// </summary>
        private float _spin, _pop = 1;

        public AvatarView()
        {
            Cursor = Cursors.Hand;
            BackColor = Theme.Bg;
        }

        /// <summary>
        /// Restarts the pop animation from zero.
        /// </summary>
        public void Pop() { _pop = 0; Kick(); }

        /// <summary>
        /// Returns true while anything is still moving. The pop takes 0.45 s, e.g. dt = 0.1 adds
        /// about 0.22. The ring turns 120 degrees per second, wrapped at 360, only while hovered
        /// and in Full mode.
        /// </summary>
        protected override bool StepMore(float dt)
        {
            bool more = false;
            if (_pop < 1) { _pop = Math.Min(1, _pop + dt / 0.45f); more = true; }
            if (HoverT > 0.01f && Anim.Mode == AnimMode.Full) { _spin = (_spin + dt * 120f) % 360f; more = true; }
            return more;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            float pad = Theme.Sf(8);
            // sin(pop·π)·0.10 is 0 at both ends and 0.10 at pop 0.5, so the circle swells by up to
            // 10% and settles back.
            float grow = _pop >= 1f ? 0f : (float)Math.Sin(_pop * Math.PI) * 0.10f;
            float d = (Width - pad * 2) * (1 + grow);
            float cx = Width / 2f, cy = Height / 2f;
            var r = new RectangleF(cx - d / 2, cy - d / 2, d, d);
            // Glow alpha is 55 at rest, plus up to 60 on hover, plus up to 80 that fades as the
            // pop finishes, so at most 195.
            Theme.Glow(g, new PointF(cx, cy), Width * 0.62f, Theme.Accent2, (int)(55 + 60 * HoverT + (_pop < 1 ? 80 * (1 - _pop) : 0)));
            Theme.Avatar(g, r, DisplayName, 0);
            // The gradient angle is _spin, so changing it turns the colours around the ring, which
            // is drawn 2 units outside the avatar circle.
            using (var ring = new LinearGradientBrush(RectangleF.Inflate(r, 3, 3), Theme.Accent2, Theme.Accent, _spin))
            using (var pen = new Pen(ring, Theme.Sf(2.6f)))
                g.DrawEllipse(pen, RectangleF.Inflate(r, Theme.Sf(2), Theme.Sf(2)));
            if (HoverT > 0.01f)
            {
                // On hover the circle is shaded with the background colour at up to alpha 150, and
                // the camera icon and label fade in with HoverT.
                using (var path = new GraphicsPath()) { path.AddEllipse(r); using (var sh = new SolidBrush(Theme.A(Theme.Bg, (int)(150 * HoverT)))) g.FillPath(sh, path); }
                var ic = new RectangleF(cx - Theme.S(14), cy - Theme.S(20), Theme.S(28), Theme.S(28));
                Icons.Draw(g, "camera", ic, Theme.A(Color.White, (int)(255 * HoverT)), 1f);
                Theme.Text(g, "Trocar foto", Theme.SmallBold, Theme.A(Color.White, (int)(255 * HoverT)),
                    new Rectangle(0, (int)cy + Theme.S(10), Width, Theme.S(18)), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }

    /// <summary>Formulário de troca de senha (só para contas online).</summary>
    public class PasswordForm : Form
    {
        private readonly NField _cur = new NField("Senha atual") { Password = true };
        private readonly NField _new = new NField("Nova senha (mínimo 6)") { Password = true };
        private readonly NField _rep = new NField("Repita a nova senha") { Password = true };
        private readonly NButton _ok;
        private string _msg = "";

        public PasswordForm()
        {
            Text = "Trocar senha";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Bg; ForeColor = Theme.Fore; Font = Theme.Body;
            ClientSize = new Size(Theme.S(440), Theme.S(380));
            // The three fields are stacked from y 70 with a 10-unit gap.
            int pad = Theme.S(28), w = ClientSize.Width - pad * 2, y = Theme.S(70);
            foreach (var f in new[] { _cur, _new, _rep })
            {
                f.SetBounds(pad, y, w, f.Height);
                y += f.Height + Theme.S(10);
                // Enter in any field submits, just like the button.
                f.Submit += () => Go();
                Controls.Add(f);
            }
            _ok = new NButton("Salvar nova senha", "lock", ButtonKind.Primary);
            _ok.SetBounds(pad, ClientSize.Height - pad - Theme.S(42), w, Theme.S(42));
            _ok.Click += (s, e) => Go();
            Controls.Add(_ok);
        }

        /// <summary>
        /// Checks the new password's length (at least 6) and that both copies match before calling
        /// the account; e.g. "abc12" stops at the length check. On success, DialogResult OK is what
        /// makes SettingsForm show its "password changed" message.
        /// </summary>
        private async Task Go()
        {
            if (_new.Text.Length < 6) { _msg = "A nova senha precisa ter pelo menos 6 caracteres."; Invalidate(); return; }
            if (_new.Text != _rep.Text) { _msg = "As duas senhas novas não são iguais."; Invalidate(); return; }
            // The button stays disabled while the call runs, which blocks a second submission.
            _ok.Enabled = false; _msg = "Salvando..."; Invalidate();
            try
            {
                // The texts are copied into locals so the background task does not read the
                // controls.
                string cur = _cur.Text, nw = _new.Text;
                await Task.Run(() => Account.ChangePassword(cur, nw));
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { _msg = ex.Message; Invalidate(); }
            finally { if (!IsDisposed) _ok.Enabled = true; }
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Themes.SetCaption(this); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            int pad = Theme.S(28), w = ClientSize.Width - pad * 2;
            Theme.Text(g, "Trocar senha", Theme.Title, Theme.Fore, new Rectangle(pad, Theme.S(22), w, Theme.S(34)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // Every message, including the "Salvando..." status, is drawn in the error colour.
            Theme.Text(g, _msg, Theme.Small, Theme.Bad, new Rectangle(pad, ClientSize.Height - pad - Theme.S(72), w, Theme.S(26)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }
}
