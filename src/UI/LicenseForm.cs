/*
 * Activation window: the user enters a key, a coupon or a purchase e-mail, signs in or registers
 * an account, or starts a trial, and every path ends by passing a candidate key string to Accept.
 * Network calls go through Run, which disables all buttons, shows progress in the brand panel,
 * awaits the request on a worker thread, and passes any returned key to Accept; a thrown exception
 * becomes the on-screen message instead. Accept runs the key through License.Verify,
 * Online.ApplyBlock and Security.CheckClock in that order. Only a valid result is saved, and then
 * DialogResult.OK is set. _busy blocks a second request and any close while one is running.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cylelix.Core;
using Cylelix.UI.Pages;

namespace Cylelix.UI
{
    /// <summary>
    /// Tela de licença, a única entrada sem licença válida: mostra o motivo e o ID do PC e oferece
    /// chave, cupom, e-mail da compra, teste grátis, conta, compra e o pedido de acesso no WhatsApp.
    /// Result fica preenchida só com uma chave que passou em Verify, ApplyBlock e CheckClock e foi salva.
    /// </summary>
    public class LicenseForm : Form
    {
        private readonly BrandPanel _brand = new BrandPanel();
        private readonly NField _key = new NField("Chave de licença, cupom ou e-mail da compra");
        private readonly NField _email = new NField("E-mail da conta"), _pass = new NField("Senha") { Password = true };
        private readonly NField _name = new NField("Seu nome (para criar a conta)"), _order = new NField("Nº do pedido (para criar a conta)");
        /// <summary>
        /// Run disables and re-enables this set as a group. The input fields are not in it and stay
        /// editable during a request.
        /// </summary>
        private readonly NButton[] _buttons;
        private Color _msgColor = Theme.Warn;
        private bool _busy;

        /// <summary>
        /// Stays null unless Accept succeeds.
        /// </summary>
        public LicenseInfo Result { get; private set; }
        public string Message { get; private set; }

        public LicenseForm(LicenseInfo lic)
        {
            Text = Brand.AppName + " — Licença";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Bg; ForeColor = Theme.Fore; Font = Theme.Body;
            DoubleBuffered = true;
            ClientSize = new Size(Theme.S(940), Theme.S(640));
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // Starts as the reason the current licence was refused, so the window opens explaining
            // why it appeared.
            Message = lic.Error;

            _brand.SetBounds(0, 0, Theme.S(340), ClientSize.Height);
            _brand.LogoHeight = Theme.S(150);
            Controls.Add(_brand);

            // Content starts S(32) to the right of the brand panel. half splits the width into two
            // columns with an S(12) gap; ignoring S, w = 940 − 372 − 32 = 536 and half = 262.
            int x = _brand.Right + Theme.S(32), w = ClientSize.Width - x - Theme.S(32), half = (w - Theme.S(12)) / 2;
            var copy = new NButton("Copiar ID", "copy", ButtonKind.Secondary);
            copy.SetBounds(x + w - copy.PreferredWidth - Theme.S(14), Theme.S(141), copy.PreferredWidth, Theme.S(38));
            // Clipboard failures are swallowed, and no message is shown in that case.
            copy.Click += (s, e) => { try { Clipboard.SetText(MachineId.Current); SetMsg("ID do PC copiado.", Theme.Good); } catch { } };

            _key.SetBounds(x, Theme.S(204), w - Theme.S(142), _key.Height);
            var ok = new NButton("Ativar", "check", ButtonKind.Primary);
            ok.SetBounds(x + w - Theme.S(130), Theme.S(222), Theme.S(130), Theme.S(40));
            // The task is discarded; Run reports its own errors, and a locally checked key is
            // handled synchronously.
            ok.Click += (s, e) => _ = UseKey(_key.Text);
            // The field's Submit event takes the same path as the Activate button.
            _key.Submit += () => _ = UseKey(_key.Text);

            _email.SetBounds(x, Theme.S(298), half, _email.Height);
            _pass.SetBounds(x + w - half, Theme.S(298), half, _pass.Height);
            _name.SetBounds(x, Theme.S(364), half, _name.Height);
            _order.SetBounds(x + w - half, Theme.S(364), half, _order.Height);
            var login = new NButton("Entrar", "user", ButtonKind.Primary);
            login.SetBounds(x, Theme.S(436), login.PreferredWidth, Theme.S(40));
            // A null name selects plain sign-in in SignIn.
            login.Click += (s, e) => _ = SignIn(_email.Text, _pass.Text, null, null);
            _pass.Submit += () => _ = SignIn(_email.Text, _pass.Text, null, null);
            var create = new NButton("Criar conta", null, ButtonKind.Secondary);
            create.SetBounds(login.Right + Theme.S(8), Theme.S(436), create.PreferredWidth, Theme.S(40));
            // Passing the name and order fields, even when empty, selects account creation.
            create.Click += (s, e) => _ = SignIn(_email.Text, _pass.Text, _name.Text, _order.Text);

            var trial = new NButton("Teste grátis", "sparkles", ButtonKind.Secondary);
            trial.SetBounds(x, ClientSize.Height - Theme.S(70), trial.PreferredWidth, Theme.S(40));
            trial.Click += (s, e) => _ = Trial();
            var buy = new NButton("Comprar", "download", ButtonKind.Secondary);
            buy.SetBounds(trial.Right + Theme.S(8), trial.Top, buy.PreferredWidth, Theme.S(40));
            // The server's purchase page once a ping brought one, else the app's own.
            buy.Click += (s, e) => LicensePage.OpenUrl(Online.HasBuyUrl ? Online.BuyUrl : Brand.BuyUrl);
            var ask = new NButton("Pedir o acesso", "chat", ButtonKind.Ghost);
            ask.SetBounds(x + w - ask.PreferredWidth, trial.Top, ask.PreferredWidth, Theme.S(40));
            // The pre-filled message includes the PC ID and is escaped with Uri.EscapeDataString,
            // so spaces and punctuation survive in the query string.
            ask.Click += (s, e) => LicensePage.OpenUrl("https://wa.me/" + Brand.WhatsAppNumber + "?text=" +
                Uri.EscapeDataString("Olá! Quero pedir o acesso ao IxsaLio. Meu ID: " + MachineId.Current));

            _buttons = new[] { copy, ok, login, create, trial, buy, ask };
            Controls.AddRange(_buttons);
            Controls.AddRange(new Control[] { _key, _email, _pass, _name, _order });
        }

        private void SetMsg(string m, Color c) { Message = m; _msgColor = c; Invalidate(); }

        /// <summary>Chave colada, e-mail da compra (tem "@") ou cupom (Online.LooksLikeCode).</summary>
        public Task UseKey(string text)
        {
            // Order matters: any @ sends the text to purchase-e-mail activation before the coupon
            // test runs. Everything else is treated as a pasted key and checked locally, with no
            // network call.
            string t = (text ?? "").Trim();
            if (t.Contains("@")) return Run("Ativando pelo e-mail da compra...", () => Online.Activate(t, MachineId.Current));
            if (Online.LooksLikeCode(t)) return Run("Resgatando o cupom...", () => Online.Redeem(t, MachineId.Current));
            // The bool result is not needed here; on failure Accept has already shown the reason.
            Accept(t);
            return Task.CompletedTask;
        }

        /// <summary>Entra na conta (ou a cria, quando há nome) e pega a chave deste PC.</summary>
        public Task SignIn(string email, string password, string name, string order)
        {
            // Whitespace in the password counts as input, because only an empty password is
            // rejected; the e-mail must contain some non-space character.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password)) { SetMsg("Digite o e-mail e a senha da conta.", Theme.Bad); return Task.CompletedTask; }
            // Login and licence fetch both run inside Run on the worker thread. The key
            // FetchLicense returns is what Accept checks.
            if (name == null) return Run("Entrando na conta...", () => { Account.Login(email.Trim(), password); return Account.FetchLicense(); });
            // Account creation needs at least two characters of name after trimming.
            if (name.Trim().Length < 2) { SetMsg("Para criar a conta, digite o seu nome.", Theme.Bad); return Task.CompletedTask; }
            // A blank order number is sent as null rather than an empty string.
            return Run("Criando a conta...", () => { Account.Register(name.Trim(), email.Trim(), password, string.IsNullOrWhiteSpace(order) ? null : order.Trim()); return Account.FetchLicense(); });
        }

        public Task Trial() { return Run("Iniciando o teste grátis...", () => Online.StartTrial(MachineId.Current)); }

        /// <summary>The request runs off the UI thread; its refusal is shown, its key goes to Accept.</summary>
        private async Task Run(string status, Func<string> request)
        {
            // A second call while one request is running returns without any message.
            if (_busy) return;
            _busy = true;
            foreach (var b in _buttons) b.Enabled = false;
            _brand.Status = status; _brand.ShowProgress = true; _brand.Invalidate(); Anim.Request(_brand);
            SetMsg(status, Theme.Accent2);
            string key = null;
            // If the request throws, its message is shown and key stays null, so Accept is
            // skipped.
            try { key = await Task.Run(request); }
            catch (Exception ex) { SetMsg(ex.Message, Theme.Bad); }
            // Cleared before Accept runs, because a successful Accept sets DialogResult, and
            // OnFormClosing would cancel that close while _busy is still set.
            _busy = false;
            _brand.ShowProgress = false; _brand.Invalidate();
            foreach (var b in _buttons) b.Enabled = true;
            // A null key, whether returned or left after an exception, keeps the window open for
            // another try.
            if (key != null) Accept(key);
        }

        /// <summary>Guarda a chave só se passar em Verify, ApplyBlock e CheckClock; senão mostra o motivo.</summary>
        private bool Accept(string key)
        {
            // The checks are nested: Verify against this PC's ID runs first, then ApplyBlock
            // receives its result, and CheckClock receives that one.
            var lic = Security.CheckClock(Online.ApplyBlock(License.Verify(key, MachineId.Current)));
            // An invalid result shows its Error and saves nothing.
            if (!lic.Valid) { SetMsg(lic.Error, Theme.Bad); return false; }
            // The key is written only after all three checks pass.
            MachineId.SaveKey(key);
            Log.Info("Licença ativada: " + lic.Customer);
            Result = lic;
            // On a modal form, setting DialogResult closes it; _busy is already false at this
            // point.
            DialogResult = DialogResult.OK;
            return true;
        }

        /// <summary>
        /// The window stays open while a request runs: its answer still lands here.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_busy) e.Cancel = true;
            base.OnFormClosing(e);
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Themes.SetCaption(this); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            // Repeats the constructor's column math, so the painted text lines up with the
            // controls; the two must change together.
            int x = _brand.Right + Theme.S(32), w = ClientSize.Width - x - Theme.S(32);
            Theme.Glow(g, new PointF(ClientSize.Width, 0), Theme.S(240), Theme.Accent, 35);
            Theme.Text(g, "LICENÇA", Theme.Tiny, Theme.Accent2, new Rectangle(x, Theme.S(26), w, Theme.S(16)));
            Theme.Text(g, "Ative o " + Brand.AppName + " neste PC", Theme.Title, Theme.Fore, new Rectangle(x, Theme.S(42), w, Theme.S(34)));
            // Shows either the refusal reason set at construction or the latest SetMsg text.
            Theme.Text(g, Message, Theme.Small, _msgColor, new Rectangle(x, Theme.S(80), w, Theme.S(44)), TextFormatFlags.WordBreak);

            // The card spans y = S(132) to S(188), behind the copy button placed at S(141) in the
            // constructor.
            var card = new RectangleF(x, Theme.S(132), w, Theme.S(56));
            Theme.DrawCard(g, card, Theme.S(14), Theme.Accent, 0.15f);
            Theme.IconTile(g, new RectangleF(card.X + Theme.S(12), card.Y + Theme.S(10), Theme.S(36), Theme.S(36)), "key", Theme.Accent2, 0.4f);
            Theme.Text(g, "ID DO PC", Theme.Tiny, Theme.Faint, new Rectangle((int)card.X + Theme.S(60), (int)card.Y + Theme.S(8), Theme.S(200), Theme.S(16)));
            Theme.Text(g, MachineId.Current, Theme.H1, Theme.Fore, new Rectangle((int)card.X + Theme.S(60), (int)card.Y + Theme.S(24), Theme.S(300), Theme.S(26)));

            Theme.Text(g, "CONTA DA COMPRA", Theme.Tiny, Theme.Accent2, new Rectangle(x, Theme.S(278), w, Theme.S(16)));
            Theme.Text(g, "Sem licença? Comece o teste grátis, compre ou peça o acesso mandando o ID do PC.", Theme.Small, Theme.Dim,
                new Rectangle(x, ClientSize.Height - Theme.S(112), w, Theme.S(30)));
        }
    }
}
