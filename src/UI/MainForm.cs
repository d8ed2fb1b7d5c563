using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using Cylelix.Core;
using Cylelix.UI.Pages;
using Cylelix.UI.Web;

namespace Cylelix.UI
{
    public class MainForm : Form
    {
        private readonly Sidebar _sidebar = new Sidebar();
        private readonly Panel _content = new BufferedPanel();
        private readonly StatusBar _status = new StatusBar();
        private readonly List<Tuple<NavButton, Func<Page>>> _nav = new List<Tuple<NavButton, Func<Page>>>();
        private readonly Dictionary<NavButton, string> _sectionBefore = new Dictionary<NavButton, string>();
        private readonly Dictionary<NavButton, Page> _pages = new Dictionary<NavButton, Page>();
        private string _pendingSection;
        private Page _current;
        private readonly LicenseInfo _license;
        private readonly bool _startHidden;
        private bool _exiting;
        private bool _everShown;
        private TrayIcon _tray;
        private bool _wasMinimized;

        public LicenseInfo License { get { return _license; } }
        public event Action ProfileChanged;
        public void OpenSettings() { OpenSettings(0); }
        public void OpenSettings(int tab)
        {
            using (var dlg = new SettingsForm())
            {
                dlg.ShowTab(tab);
                dlg.ShowDialog(this);
                if (dlg.LoggedOut)
                {
                    // After logout, a new instance is started with "--aguardar" before this one
                    // exits.
                    System.Diagnostics.Process.Start(Application.ExecutablePath, "--aguardar");
                    ExitApp();
                }
            }
        }

        /// <summary>Visual novo: tour de novo, termos e, depois de sair da conta, a tela de licença de uma cópia nova (como em OpenSettings).</summary>
        public void RunTour() { TourForm.Show(this, true); }
        public void ShowLegalPopup() { LegalForm.ShowDoc(this, false); }
        public void ShowLicenseScreen() { Process.Start(Application.ExecutablePath, "--aguardar"); ExitApp(); }

        public TrayIcon Tray { get { return _tray; } }

        public MainForm(LicenseInfo license, bool startHidden = false)
        {
            _license = license;
            _startHidden = startHidden;
            Ui.Main = this;
            Text = "IxsaLio";
            BackColor = Theme.Bg; ForeColor = Theme.Fore; Font = Theme.Body;
            StartPosition = FormStartPosition.CenterScreen;
            // Tamanho já é físico: desliga o auto-escala do WinForms para
            // as dimensões serem fixas em qualquer DPI. O texto segue em Em.
            AutoScaleMode = AutoScaleMode.None;
            Size = new Size(Theme.S(1260), Theme.S(820));
            MinimumSize = new Size(Theme.S(1080), Theme.S(740));
            DoubleBuffered = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            try
            {
                // Telas pequenas (1366x768) nao cabem 820px de altura util:
                // abre maximizado para a navegacao nao sumir embaixo da
                // barra de tarefas. Telas largas idem.
                if (Screen.PrimaryScreen.WorkingArea.Height < Theme.S(900) ||
                    Screen.PrimaryScreen.WorkingArea.Width >= Theme.S(1600))
                {
                    WindowState = FormWindowState.Maximized;
                }
            }
            catch { }

            _sidebar.SettingsClicked += () => OpenSettings(1);
            _sidebar.ProfileClicked += () => OpenSettings(0);
            Account.ProfileChanged += () =>
            {
                try
                {
                    // The event may arrive off the UI thread. If the handle does not exist or is
                    // already gone, BeginInvoke throws and the change is ignored.
                    BeginInvoke(new Action(delegate
                    {
                        _sidebar.Invalidate();
                        if (ProfileChanged != null) ProfileChanged();
                    }));
                }
                catch { }
            };
            _sidebar.Dock = DockStyle.Left;
            _sidebar.Width = Theme.S(232);
            _sidebar.License = license;
            _content.Dock = DockStyle.Fill;
            _content.BackColor = Theme.Bg;
            Backdrop.Host = _content;
            _status.Dock = DockStyle.Bottom;

            Controls.Add(_content);
            Controls.Add(_status);
            // Docking runs from the last added control to the first. The sidebar therefore takes
            // the full height on the left, the status bar takes the bottom of what remains, and
            // the content fills the rest.
            Controls.Add(_sidebar);

            Section("Principal");
            AddNav("Painel", "dashboard", () => new DashboardPage());
            AddNav("Checkup Gamer", "chip", () => new GamerCheckPage());
            AddNav("Perfis de 1 clique", "bolt", () => new ProfilesPage());
            Section("Otimizar");
            AddNav("Limpeza", "sparkles", () => new CleanPage());
            AddNav("Inicialização", "power", () => new StartupPage());
            AddNav("Modo Jogo", "rocket", () => new GameModePage());
            AddNav("Desempenho e Jogos", "gamepad", () => new TweaksPage("Desempenho e Jogos", "Ajustes de energia, efeitos visuais e prioridade para jogos.", new[] { "Desempenho", "Jogos" }));
            AddNav("Mouse e teclado", "mouse", () => new MousePage(), "novo");
            AddNav("Rede", "wifi", () => new NetworkPage());
            AddNav("Privacidade", "shield", () => new TweaksPage("Privacidade", "Menos rastreamento, menos anúncios e menos processos em segundo plano.", new[] { "Privacidade" }));
            if (TweakCatalog.ByCategory("Windows 11").Any())
            {
                // An unknown build (0) counts as Windows 11. The "Windows 10" label still lists
                // the "Windows 11" category.
                bool w11 = TweakCatalog.WindowsBuild >= 22000 || TweakCatalog.WindowsBuild == 0;
                AddNav(w11 ? "Windows 11" : "Windows 10", "windows", () => new TweaksPage(w11 ? "Windows 11" : "Windows 10", w11 ? "Menu do botão direito completo, menos anúncios, Edge sem rodar escondido e outros ajustes do Windows 11." : "Menos anúncios, Edge sem rodar escondido e outros ajustes do Windows.", new[] { "Windows 11" }));
            }
            AddNav("Serviços", "gear", () => new TweaksPage("Serviços do Windows", "Desative serviços que você não usa. Cada um mostra quando é seguro desligar.", new[] { "Serviços" }));
            AddNav("Apps inúteis", "grid", () => new AppsPage());
            AddNav("Programas instalados", "trash", () => new ProgramsPage());
            Section("Ferramentas");
            AddNav("Saúde do PC", "heart", () => new HealthPage());
            AddNav("Segurança do PC", "lock", () => new SecurityPage(), "novo");
            AddNav("Comparar placas", "gpu", () => new GpuPage(), "novo");
            AddNav("Analisador de disco", "pie", () => new DiskPage());
            AddNav("Atualizar programas", "download", () => new UpdatesPage());
            AddNav("Reparo e segurança", "settings2", () => new ToolsPage());
            Section("Sistema");
            AddNav("Licença", "key", () => new LicensePage(_license));
            AddNav("Ajuda", "info", () => new HelpPage());
            LayoutNav();
            _sidebar.Resize += (s, e) => LayoutNav();

            // _web is still null in the constructor, so the first item always opens in the classic
            // look.
            Select(_nav[0].Item1);
        }

        /// <summary>
        /// Applies to the next AddNav only. A second Section before any item replaces the first.
        /// </summary>
        private void Section(string name) { _pendingSection = name; }

        /// <summary>Adiciona um item de navegacao marcado com um
        /// selo (ex. "novo").</summary>
        private NavButton AddNav(string text, string glyph, Func<Page> factory, string badge)
        {
            AddNav(text, glyph, factory);
            // Relies on the three-argument overload appending the new item at the end of _nav.
            NavButton n = _nav[_nav.Count - 1].Item1;
            n.Badge = badge;
            return n;
        }

        private void AddNav(string text, string glyph, Func<Page> factory)
        {
            var n = new NavButton(text, glyph);
            if (_pendingSection != null) { _sectionBefore[n] = _pendingSection; _pendingSection = null; }
            n.Click += (s, e) => Select(n);
            _sidebar.Controls.Add(n);
            _nav.Add(Tuple.Create(n, factory));
        }

        // Distribui as secoes no espaco disponivel. A altura total precisa
        // caber na janela; quando nao cabe (DPI alto em notebooks pequenos),
        // aperta o espacamento e a altura dos botoes. NavBottom registra ate
        // onde o ultimo item cai, para o logo ainda assim nunca invadir.
        private void LayoutNav()
        {
            int y = Theme.S(84);                 // abaixo do logo + separador
            _sidebar.SectionLabels.Clear();
            int nSections = _nav.Count(n => _sectionBefore.ContainsKey(n.Item1));
            // Se a soma nao cabe ate o rodape, comprime o espacamento e a
            // altura para caber sem sumir nada nem encostar em Ajuda.
            int bottom = _sidebar.Height - Theme.S(88) - y;
            int btn = Theme.S(35);
            int secGap = Theme.S(8);
            int secPad = Theme.S(18);
            // Compression is skipped while the sidebar has no height yet, as in the constructor
            // call before layout. The item count check keeps the division below from dividing by
            // zero.
            if (_nav.Count > 0 && _sidebar.Height > 0 && _nav.Count * btn + nSections * (secGap + secPad) > bottom)
            {
                secGap = Theme.S(4);
                secPad = Theme.S(16);
                // Each button gets an equal share of what is left after the section gaps, but
                // never less than S(27), so on a very short sidebar the list can still run past
                // the footer. With S returning its argument, a height of 900, 22 items and 4
                // sections: bottom = 900-88-84 = 728, and 22*35 + 4*26 = 874 does not fit.
                // Compressed, the buttons get (728 - 4*20)/22 = 29, which gives 718.
                btn = Math.Max(Theme.S(27), (bottom - nSections * (secGap + secPad)) / _nav.Count);
            }
            foreach (var item in _nav)
            {
                string secName;
                if (_sectionBefore.TryGetValue(item.Item1, out secName))
                {
                    y += secGap;
                    _sidebar.SectionLabels.Add(Tuple.Create(secName, y));
                    y += secPad;
                }
                item.Item1.SetBounds(0, y, _sidebar.Width - 2, btn - 1); // 1px de folga p/ linha de borda
                y += btn;
            }
            // NavBottom holds the real end of the list, which can be past bottom when the S(27)
            // floor is hit.
            _sidebar.NavBottom = y;              // ate onde o menu realmente cai
            _sidebar.PillHeight = btn - Theme.S(3);
            // After a relayout, the pill is moved back onto the selected button's new position.
            var sel = _nav.FirstOrDefault(n => n.Item1.Selected);
            if (sel != null) _sidebar.MovePill(sel.Item1.Top);
            _sidebar.Invalidate(true);
        }

        /// <summary>Abre a aba cujo texto do menu bate com navText.</summary>
        public void Navigate(string navText)
        {
            var item = _nav.FirstOrDefault(x => x.Item1.Text == navText);
            if (item != null) Select(item.Item1);
        }

        /// <summary>Abre uma aba específica do visual novo (ex. "kit" do
        /// checkup). Sem o visual novo pronto, não faz nada.</summary>
        public void OpenWebPage(string page)
        {
            if (_web == null || !_web.Ready) return;
            HideClassic();
            _web.Bounds = ClientRectangle;
            _web.Visible = true;
            _web.BringToFront();
            _web.Goto(page);
        }

        // Abas do visual novo entram pelo WebView. As que ainda rodam no
        // visual clássico (Rede, Windows 10...) ficam por cima dele e o
        // resto volta a deixar o WebView visível.
        private void Select(NavButton b)
        {
            // Only when the new look is ready and the bridge knows this menu text. In that case
            // the classic buttons' Selected flags and pill are left untouched.
            if (_web != null && _web.Ready && WebBridge.Handles(b.Text))
            {
                HideClassic();
                _web.Bounds = ClientRectangle;
                _web.Visible = true;
                _web.BringToFront();
                _web.Goto(b.Text);
                return;
            }
            SelectClassic(b);
        }

        private void SelectClassic(NavButton b)
        {
            foreach (var x in _nav) x.Item1.Selected = x.Item1 == b;
            _sidebar.MovePill(b.Top);
            Page page;
            if (!_pages.TryGetValue(b, out page))
            {
                // Pages are built on first use, one per button, and cached. Switching back reuses
                // the same instance and its state.
                page = _nav.First(n => n.Item1 == b).Item2();
                // A glyph set by the page itself is kept.
                if (page.Header.PageGlyph == null) page.Header.PageGlyph = b.GlyphChar;
                _pages[b] = page;
                // The page is added hidden so it cannot appear before the old page's Hidden runs.
                page.Visible = false;
                _content.Controls.Add(page);
            }
            // Choosing the page already open updates only the highlight and pill. Hidden and Shown
            // are not raised again.
            if (page == _current) return;
            // This is decided before _current changes, so the first page ever shown never fades.
            bool animate = _current != null && Anim.Mode == AnimMode.Full;
            if (_current != null) _current.Hidden();
            if (_current != null) _current.Visible = false;
            _current = page;
            page.Visible = true;
            page.BringToFront();
            page.Shown();

            if (animate)
            {
                // A pagina nova precisa estar com o layout feito ANTES da foto.
                page.PerformLayout();
                page.Body.PerformLayout();
                // The shot is taken after the new page is shown and laid out. A shot that is null
                // or of a single colour is dropped, so the swap happens with no effect.
                Bitmap shot = Snapshot();
                if (shot != null && LooksBlank(shot)) { shot.Dispose(); shot = null; }
                if (shot != null)
                {
                    var fade = new TransitionOverlay(shot)
                    {
                        Bounds = _content.ClientRectangle,
                        Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
                    };
                    _content.Controls.Add(fade);
                    fade.BringToFront();
                }
            }
        }

        /// <summary>Foto da area de paginas para o efeito de troca.
        /// Em falha devolve null e a troca segue sem efeito.</summary>
        private Bitmap Snapshot()
        {
            // No snapshot is taken while the form is hidden or has no handle, or when the content
            // area is under 10 px on a side.
            if (!IsHandleCreated || !Visible || _content.Width < 10 || _content.Height < 10) return null;
            try
            {
                var bmp = new Bitmap(_content.Width, _content.Height,
                    System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                _content.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                return bmp;
            }
            catch { return null; }
        }

        /// <summary>True se a foto for praticamente uma cor so (pagina
        /// ainda nao pintada). Amostra uma grade de pontos pela imagem.</summary>
        private static bool LooksBlank(Bitmap b)
        {
            try
            {
                // Compares 32 grid points against a reference pixel. The points sit at x = W*i/9
                // and y = H*j/5, so a 900x500 shot samples x = 100..800 and y = 100..400. One
                // differing point means the page has content, and an exception counts as blank.
                Color first = b.GetPixel(b.Width / 2, b.Height / 8);
                for (int xi = 1; xi <= 8; xi++)
                for (int yi = 1; yi <= 4; yi++)
                {
                    int px = b.Width * xi / 9, py = b.Height * yi / 5;
                    if (b.GetPixel(px, py) != first) return false;
                }
                return true;
            }
            catch { return true; }
        }

        public void SetStatus(string text, bool busy)
        {
            _status.Set(text, busy);
            // The web view receives the same status as a "status" event with "text" and "busy"
            // keys.
            if (_web != null && _web.Ready) _web.Emit("status", new Dictionary<string, object> { { "text", text }, { "busy", busy } });
        }

        /// <summary>Janela de volta ao primeiro plano: retoma as animações.</summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            Anim.WakeAll();
        }

        protected override void OnResize(EventArgs e)
        {
            // This runs before base.OnResize so the web view and the side panel follow every size
            // change. PlaceClassic does nothing unless a classic page is over the web view.
            if (_web != null) { _web.Bounds = ClientRectangle; PlaceClassic(); }
            base.OnResize(e);
            bool min = WindowState == FormWindowState.Minimized;
            // Only a change in the minimized state raises the event and trims. Plain resizes stop
            // here.
            if (min == _wasMinimized) return;
            _wasMinimized = min;
            Ui.RaiseMinimized(min);
            if (min) TrimSelf(true);          // tempo de sobra para soltar o peso
            else Anim.WakeAll();
        }

        /// <summary>Devolve ao sistema a memoria que o processo segurava:
        /// objetos mortos (GC) e, no modo profundo, os caches do Theme e
        /// a memoria de trabalho do processo.</summary>
        public static void TrimSelf(bool deep)
        {
            // Any failure is swallowed, so trimming never interrupts the caller.
            try
            {
                // The deep mode also drops the Theme caches before collecting.
                if (deep) Theme.ClearCaches();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // The second collect reclaims objects released by the finalizers that just ran.
                GC.Collect();
                if (deep)
                {
                    using (Process p = Process.GetCurrentProcess())
                        Native.EmptyWorkingSet(p.Handle);
                }
            }
            catch { }
        }

        /// <summary>Itens do menu na ordem de exibição, com o
        /// subtítulo de seção (se houver) antes do primeiro item de
        /// cada grupo.</summary>
        public IEnumerable<Tuple<string, NavButton>> NavEntries()
        {
            return _nav.Select(n =>
            {
                string sec;
                return Tuple.Create(_sectionBefore.TryGetValue(n.Item1, out sec) ? sec : null, n.Item1);
            });
        }

        private Cylelix.UI.Web.WebShell _web;
        private bool _classicOver;
        private int _railPx;

        private async void StartWeb()
        {
            if (RunningOnMono) return; // sem WebView2 no Mono; segue no visual clássico
            if (Settings.Get("visual.web", "1") == "0") return;
            // The new look is skipped on Mono, when the "visual.web" setting is "0", or with the
            // --classico argument in any letter case.
            if (Environment.GetCommandLineArgs().Any(a => a.Equals("--classico", StringComparison.OrdinalIgnoreCase))) return;
            try
            {
                // CreateWeb é um método separado e não embutido: se o tipo
                // WebShell não puder ser carregado, a falha cai neste catch.
                var wv = CreateWeb();
                wv.Bounds = ClientRectangle;
                Controls.Add(wv);
                wv.BringToFront();           // o WebView2 mora acima do GDI
                // The bounds are set again after insertion and BringToFront.
                wv.Bounds = ClientRectangle; // re-medida após inserir
                // When Start fails, the control is removed and disposed. _web is assigned only
                // after a successful start, so until then every check of _web keeps the classic
                // look.
                if (!await wv.Start())
                {
                    Controls.Remove(wv);
                    wv.Dispose();
                    return;
                }
                _web = wv;
            }
            catch (Exception ex) { Cylelix.Core.Log.Warn("Visual novo: " + ex.Message); }
        }

        // NoInlining: o tipo WebShell so e resolvido quando este metodo roda,
        // nao na compilacao de StartWeb.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private Cylelix.UI.Web.WebShell CreateWeb() { return new Cylelix.UI.Web.WebShell(this); }

        /// <summary>True quando o visual novo esta pronto, sem pagina classica
        /// por cima, e a janela esta visivel e nao minimizada. Quando False,
        /// os dialogos usam os nativos do WinForms.</summary>
        public bool WebDialogsOk
        {
            get
            {
                return _web != null && _web.Ready && _web.Started && !_classicOver &&
                       Visible && WindowState != FormWindowState.Minimized;
            }
        }

        /// <summary>O visual novo, quando ativo -- as janelas de dialogo usam
        /// para ganhar o mesmo visual das paginas principais.</summary>
        public Cylelix.UI.Web.WebShell WebUi { get { return _web; } }

        /// <summary>Largura da faixa de menus do visual NOVO em pixels da
        /// janela; sem ela vale uma estimativa pelo DPI.</summary>
        public int WebRailPx
        {
            get { return _railPx; }
            set
            {
                // Values of 40 or less, or 2000 or more, are ignored and the previous width stays.
                if (value <= 40 || value >= 2000) return;
                if (value != _railPx) { _railPx = value; PlaceClassic(); }
            }
        }

        private int WebRailWidth
        {
            get
            {
                // The reported rail width plus the web view's left offset. Without it, the
                // estimate is 260 px at 96 DPI, which becomes 390 at 144 DPI.
                if (_railPx > 0 && _web != null) return _railPx + _web.Left;
                return (int)System.Math.Round(260 * DeviceDpi / 96.0);
            }
        }

        /// <summary>Abre uma página do visual clássico ao lado da faixa de
        /// menus do novo: o clássico vira só a área de conteúdo, do lado
        /// direito. Sem o visual novo, apenas navega para a aba.</summary>
        public void ShowClassic(string page)
        {
            if (_web == null) { Navigate(page); return; }
            // When the new look is active, unknown menu text does nothing.
            var b = _nav.FirstOrDefault(x => x.Item1.Text == page)?.Item1;
            if (b == null) return;
            _classicOver = true;
            // Without undocking, the Bounds set by PlaceClassic would be overridden by Fill.
            // _classicOver must be true before PlaceClassic, or it does nothing.
            _content.Dock = DockStyle.None;
            PlaceClassic();
            SelectClassic(b);
            _content.BringToFront();
        }

        private void PlaceClassic()
        {
            if (!_classicOver) return;
            int rail = WebRailWidth;
            // The content width is floored at 100 px. A 1260 px client with a 260 px rail gives x
            // = 260 and width 1000.
            _content.Bounds = new Rectangle(rail, 0, Math.Max(100, ClientSize.Width - rail), ClientSize.Height);
        }

        /// <summary>Volta para o visual novo inteiro (página e menus).</summary>
        public void BackToWeb()
        {
            HideClassic();
        }

        private void HideClassic()
        {
            if (!_classicOver) return;
            _classicOver = false;
            _web.BringToFront();
            _content.Dock = DockStyle.Fill;
        }

        /// <summary>O visual novo caiu depois de ligado: volta ao clássico para o app nunca ficar preto.</summary>
        public void WebFailed()
        {
            // Errors while disposing are ignored. _web is cleared regardless, so later navigation
            // uses the classic pages; a classic page shown beside the web rail fills the window
            // again first.
            if (_web == null) return;
            HideClassic();
            try { Controls.Remove(_web); _web.Dispose(); } catch { }
            _web = null;
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Set first so SetVisibleCore stops hiding the window from here on.
            _everShown = true;   // a partir daqui, esconder e a propria janela
            StartWeb();          // visual novo assume a tela (clássico se falhar)
            // Posted so the tour opens after OnShown has finished.
            BeginInvoke(new Action(() =>
            {
                try { TourForm.Show(this, false); }
                catch (Exception ex) { Log.Error("Tour", ex); }
            }));
            Ui.ForceFront(this);
            System.Threading.Tasks.Task.Run(() =>
            {
                try { Account.SyncAvatar(); }
                catch { }
            });
            System.Threading.Tasks.Task.Run(() => Installer.PrecompileIfNeeded());
            System.Threading.Tasks.Task.Delay(12000).ContinueWith(_ =>
            {
                // A light trim 12 s after showing, run on the UI thread. If the form is gone, the
                // failure is ignored.
                try { BeginInvoke(new Action(() => TrimSelf(false))); } catch { }
            });
            if (!Online.Configured) return;
            // A silent check. Errors and "already up to date" are reported only when the user
            // asked.
            await System.Threading.Tasks.Task.Delay(3000);
            await CheckForUpdates(false);
        }

        private async System.Threading.Tasks.Task PingLoop()
        {
            await System.Threading.Tasks.Task.Delay(4000);
            while (!IsDisposed)
            {
                var lic = _license;
                // The kind is "sem" without a valid license, "teste" for a trial and "pago"
                // otherwise.
                string kind = lic == null || !lic.Valid ? "sem" : (lic.IsTrial ? "teste" : "pago");
                await System.Threading.Tasks.Task.Run(() => Online.Ping(kind));
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromHours(3));
            }
        }

        /// <summary>Baixa, verifica e instala atualizacao; reinicia ao final.</summary>
        public async System.Threading.Tasks.Task CheckForUpdates(bool userAsked)
        {
            Online.UpdateInfo info;
            try { info = await System.Threading.Tasks.Task.Run(() => Online.CheckUpdate()); }
            catch (Exception ex)
            {
                if (userAsked) Ui.Error("Sem conexão", "Não foi possível procurar atualizações: " + ex.Message);
                return;
            }
            if (info == null) { if (userAsked) Ui.Info("Tudo atualizado", "Você já está usando a versão mais nova (" + Brand.Version + ")."); return; }
            // Declining the prompt leaves the current version running.
            if (!Ui.Confirm("Nova versão " + info.Version + " disponível", (string.IsNullOrWhiteSpace(info.Notes) ? "" : info.Notes + "\n\n") + "O app vai baixar, conferir a assinatura e reiniciar sozinho. Atualizar agora?", "Atualizar", false)) return;
            try
            {
                await System.Threading.Tasks.Task.Run(() => Online.DownloadAndInstall(info, p => Ui.Status("Baixando atualização... " + p + "%", true)));
                Ui.Status("Atualização pronta. Reiniciando...", true);
                // Gives the restart message 600 ms on screen before the app exits.
                await System.Threading.Tasks.Task.Delay(600);
                Application.Exit();
            }
            catch (Exception ex) { Ui.Status("Pronto", false); Ui.Error("Atualização não instalada", ex.Message); }
        }

        protected override void SetVisibleCore(bool value)
        {
            // Iniciando com o Windows a janela principal é criada oculta:
            // o handle existe, mas nada é mostrado.
            if (value && _startHidden && !_everShown)
            {
                if (!IsHandleCreated) CreateHandle();
                value = false;
            }
            base.SetVisibleCore(value);
        }

        public void ShowFromTray()
        {
            _everShown = true;
            // Pairs with HideToTray's RaiseMinimized(true).
            if (!Visible) { Show(); Ui.RaiseMinimized(false); }
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            // Traz a janela inteira a frente de tudo.
            Ui.ForceFront(this);
            Anim.WakeAll();          // animacoes voltam a rodar
        }

        private void HideToTray()
        {
            Hide();
            Ui.RaiseMinimized(true);
            TrimSelf(true);
            // The flag is saved before the balloon, so the notice is offered at most once, even
            // when the tray icon is missing.
            if (Settings.Get("bandeja.avisado", null) != "1")
            {
                Settings.Set("bandeja.avisado", "1");
                if (_tray != null) _tray.Balloon("IxsaLio continua aqui", "Ele fica perto do relógio cuidando do Modo Jogo. Para fechar de vez, clique com o botão direito no ícone e escolha Sair.", ToolTipIcon.Info, null);
            }
        }

        public void ExitApp()
        {
            // This is set before Close so OnFormClosing does not turn the close into a hide to the
            // tray.
            _exiting = true;
            Close();
            Application.Exit();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a close by the user is diverted to the tray, and only when the setting is on
            // and the tray icon exists. Other close reasons proceed.
            if (!_exiting && e.CloseReason == CloseReason.UserClosing && TrayIcon.CloseToTray && _tray != null)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Cylelix.Core.GameMode.Shutdown();
            Cylelix.UI.Overlay.Shutdown();
            _exiting = true;
            // Setting both events wakes their waiting threads. Since _exiting is now true, they
            // return without posting anything.
            if (_showSignal != null) _showSignal.Set();
            if (_exitSignal != null) _exitSignal.Set();
            if (_tray != null) { _tray.Dispose(); _tray = null; }
            base.OnFormClosed(e);
        }

        // Quem tenta abrir o app de novo com ele ja rodando (outro atalho,
        // duplo clique) sinaliza este evento em vez de abrir um segundo
        // executavel, e a janela existente aparece.
        private const string ShowEventName = "IxsaLio_Mostrar";
        public const string ExitEventName = "IxsaLio_Sair";

        private System.Threading.EventWaitHandle _showSignal;
        private System.Threading.EventWaitHandle _exitSignal;

        private void ListenForShow()
        {
            try
            {
                // A named event is shared by name: a second process opening the same name gets
                // this handle. AutoReset means each Set wakes one waiting thread once.
                _showSignal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ShowEventName);
                var showThread = new System.Threading.Thread(() =>
                {
                    while (true)
                    {
                        // Every signal posts ShowFromTray to the UI thread. A failed wait ends the
                        // loop.
                        try { _showSignal.WaitOne(); } catch { break; }
                        if (_exiting || IsDisposed) return;
                        Ui.Post(new Action(ShowFromTray));
                    }
                });
                showThread.IsBackground = true;
                showThread.Name = "Mostrar janela";
                showThread.Start();

                _exitSignal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ExitEventName);
                var exitThread = new System.Threading.Thread(() =>
                {
                    // This thread waits once; a single exit request is enough.
                    try { _exitSignal.WaitOne(); } catch { return; }
                    if (_exiting || IsDisposed) return;
                    // Uma versao nova pediu para esta fechar: fecha por dentro
                    // para a instalacao nova assumir.
                    Log.Info("Versão nova abrindo: fechando esta");
                    Ui.Post(new Action(ExitApp));
                });
                exitThread.IsBackground = true;
                exitThread.Name = "Sair";
                exitThread.Start();
            }
            catch (Exception ex) { Log.Warn("Sinal de janela: " + ex.Message); }
        }

        public static bool SignalShowExisting()
        {
            try
            {
                // Returns false when no instance has created the event, or on any error.
                using (var ev = System.Threading.EventWaitHandle.OpenExisting(ShowEventName))
                    return ev.Set();
            }
            catch { return false; }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Setup runs only while _tray is still null, so a handle that is recreated after the
            // tray exists does not start the listeners, game mode or ping again.
            if (_tray == null)
            {
                try { _tray = new TrayIcon(this); }
                catch (Exception ex) { Log.Error("Ícone perto do relógio", ex); }
                ListenForShow();
                Cylelix.Core.GameMode.Start();
                // Not awaited: the ping runs alongside the form. The first ping is sent after 4 s,
                // then every 3 hours until the form is disposed.
                if (Online.Configured) PingLoop();

                Overlay.Init(this);
                if (_startHidden)
                {
                    Ui.RaiseMinimized(true);
                    // Primeira limpeza de memória ~15 s depois de iniciar oculto.
                    System.Threading.Tasks.Task.Delay(15000)
                        .ContinueWith(_ => Ui.Post(new Action(() => { if (!Visible) TrimSelf(true); })));
                    Cylelix.Core.BootCare.Schedule(text =>
                        Ui.Post(new Action(() =>
                        {
                            if (_tray != null)
                                _tray.Balloon("PC pronto para jogar", "Manutenção ao ligar: " + text + ".",
                                    ToolTipIcon.Info, null);
                        })));
                }
            }
            Themes.SetCaption(this);
        }

        private static readonly bool RunningOnMono = Type.GetType("Mono.Runtime") != null;
    }
}
