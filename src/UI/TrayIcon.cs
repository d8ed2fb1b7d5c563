/*
 * Keeps a notification-area icon for the app, with a right-click menu of quick actions, and reacts
 * to Game Mode events. When a game starts it swaps in a green-dot icon; when the game ends it
 * picks one balloon by priority. A one-minute WinForms timer counts idle minutes and runs each
 * background check once, after that check's own threshold, and never while a game runs. Many
 * checks store a last-shown date in Settings so they repeat only daily or weekly. Every
 * notification goes through Balloon, which first tries a branded Shell_NotifyIcon call and
 * otherwise uses the plain balloon; the single pending click action is replaced by each new
 * balloon.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI
{
    /// <summary>Icon in the system tray. Small, but thorough. Lets the app run quietly in the background,
    /// shows when Game Mode switches on and off, and allows quick actions without opening the window.</summary>
    public sealed class TrayIcon : IDisposable
    {
        /// <summary>
        /// Owner window, used by menu items and balloon clicks to show itself and open pages.
        /// </summary>
        readonly MainForm _form;
        readonly NotifyIcon _icon = new NotifyIcon();
        readonly ContextMenuStrip _menu = new ContextMenuStrip();
        /// <summary>
        /// Items whose text or check state RefreshMenu rewrites; the rest are fixed actions.
        /// </summary>
        readonly ToolStripMenuItem _gameItem, _autoItem, _startItem, _alertsItem, _statusItem;
        /// <summary>
        /// _normal is the executable's icon or a generic fallback; _active is built on the first
        /// game start and reused after that.
        /// </summary>
        Icon _normal, _active;
        /// <summary>
        /// At 60000 ms each Tick is one minute, so _minutes and every threshold in Tick count
        /// minutes since construction.
        /// </summary>
        readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 60000 };
        /// <summary>
        /// MinValue lets the first high-RAM reading pass the 30-minute spacing check at once.
        /// </summary>
        DateTime _lastRamAlert = DateTime.MinValue;
        /// <summary>
        /// One slot only: Balloon sets it and the click handler consumes it, so a newer balloon
        /// replaces the click action of an older one.
        /// </summary>
        Action _balloonAction;

        // checks deferred to quiet moments (once per approach, so as not to bother)
        bool _junkChecked, _reportChecked, _impactChecked, _cloudChecked, _restartChecked, _driverChecked, _diskChecked, _updChecked;
        /// <summary>
        /// Latest finished FPS test, set by FpsTest.Done and consumed once by OnGameEnded.
        /// </summary>
        FpsTestResult _testDone;
        /// <summary>
        /// Incremented on every tick, including ticks during a game, so a check whose threshold
        /// passed mid-game runs on the first idle tick afterwards.
        /// </summary>
        int _minutes;
        /// <summary>
        /// Static cache, so the rendered balloon icon is shared by every instance.
        /// </summary>
        static Icon _balloonIcon;
        /// <summary>
        /// Shared by FreeRam and QuickClean, so only one of them runs at a time; a click while
        /// either is running is ignored.
        /// </summary>
        bool _busy;

        /// <summary>Ícone branded que aparece no balão de notificação. Gerado uma vez a partir da logo
        /// e mantido em cache.</summary>
        static Icon BalloonIcon()
        {
            // Once an icon has been rendered, later calls reuse it.
            if (_balloonIcon != null) return _balloonIcon;
            var src = Assets.Mark;
            // With no logo there is no branded icon, and BrandBalloon returns false so the plain
            // balloon is used.
            if (src == null) return null;
            // Renderiza no tamanho grande do sistema, com interpolação de alta qualidade.
            int s = Math.Max(32, SystemInformation.IconSize.Width * 2);
            // Example: with a 32 px system icon size s = 64; with 16 px it is max(32, 32) = 32.
            using var bmp = new Bitmap(s, s, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(src, new Rectangle(0, 0, s, s));
            }
            // GetHicon creates its own icon handle, so the bitmap can be disposed while the cached
            // Icon keeps using that handle.
            _balloonIcon = Icon.FromHandle(bmp.GetHicon());
            return _balloonIcon;
        }

        /// <summary>Closing the window sends to the tray instead of closing the app.</summary>
        public static bool CloseToTray { get => Settings.Get("bandeja", "1") == "1"; set => Settings.Set("bandeja", value ? "1" : "0"); }
        /// <summary>
        /// Uses the same "1"/"0" encoding with default "1", so a missing key means on. It gates the
        /// informational balloons and every Tick check after step 2b.
        /// </summary>
        public static bool Alerts { get => Settings.Get("avisos", "1") == "1"; set => Settings.Set("avisos", value ? "1" : "0"); }
        /// <summary>Fires when the tray menu changes a setting (Game Mode automatic, alerts), so the tray and the page stay in sync.</summary>
        public static event Action SettingsChanged;

        /// <summary>
        /// Builds the menu, hooks the Game Mode, FPS-test and theme events, starts the minute timer
        /// and shows the icon.
        /// </summary>
        public TrayIcon(MainForm form)
        {
            _form = form;
            // If the executable's icon cannot be read, the generic application icon is used.
            try { _normal = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { _normal = SystemIcons.Application; }
            _icon.Icon = _normal; _icon.Text = "IxsaLio";
            // The check margin stays on so the toggle items can show checkmarks; the image margin
            // is off because no item has an image.
            _menu.Renderer = new DarkMenuRenderer(); _menu.ShowImageMargin = false; _menu.ShowCheckMargin = true;
            _menu.Font = Theme.Body; _menu.BackColor = Theme.Card; _menu.ForeColor = Theme.Fore;

            // Disabled header line; RefreshMenu replaces its text with the version.
            _statusItem = new ToolStripMenuItem("IxsaLio") { Enabled = false };
            _menu.Items.Add(_statusItem);
            _menu.Items.Add(new ToolStripSeparator());
            // Add returns the item, which lets the first action get a bold font.
            Add("Abrir o IxsaLio", () => form.ShowFromTray()).Font = Theme.SmallBold2;
            Add("Liberar memória RAM", () => FreeRam());
            Add("Limpeza rápida", () => QuickClean());
            Add("Testar ping dos jogos", () => { form.ShowFromTray(); form.Navigate("Modo Jogo"); });
            _menu.Items.Add(new ToolStripSeparator());
            // Disabled status line with no text yet; RefreshMenu fills in the Game Mode state.
            _gameItem = new ToolStripMenuItem("") { Enabled = false };
            _menu.Items.Add(_gameItem);
            // After flipping the setting, the menu is refreshed and SettingsChanged lets open
            // pages resync.
            _autoItem = Add("Modo Jogo automático", () => { GameMode.AutoEnabled = !GameMode.AutoEnabled; RefreshMenu(); SettingsChanged?.Invoke(); });
            // The task is discarded; SetAutoStart catches its own errors and reports them.
            _startItem = Add("Iniciar com o Windows", () => _ = ToggleAutoStart());
            _alertsItem = Add("Avisos", () => { Alerts = !Alerts; RefreshMenu(); SettingsChanged?.Invoke(); });
            _menu.Items.Add(new ToolStripSeparator());
            Add("Sair", () => form.ExitApp());

            // Refreshing on every opening keeps the checkmarks current even when settings changed
            // elsewhere.
            _menu.Opening += (s, e) => RefreshMenu();
            _icon.ContextMenuStrip = _menu;
            _icon.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) form.ShowFromTray(); };
            // The action is copied and cleared before it runs, so a click triggers it at most
            // once, and a balloon shown by that action keeps its own action.
            _icon.BalloonTipClicked += (s, e) => { var a = _balloonAction; _balloonAction = null; a?.Invoke(); };

            // Game Mode handlers are routed through Ui.Post before they touch the icon or menu.
            GameMode.Started += s => Ui.Post(() => OnGameStarted(s));
            GameMode.Ended += s => Ui.Post(() => OnGameEnded(s));
            GameMode.TooHot += m => Ui.Post(() => Balloon("Temperatura alta", m, ToolTipIcon.Warning));
            // Only stored here; the result is reported when the session ends.
            FpsTest.Done += r => _testDone = r;
            Themes.Changed += OnThemeChanged;
            _timer.Tick += (s, e) => Tick();
            _timer.Start();
            _icon.Visible = true;
            // The first autostart read is fire-and-forget; until it completes, AutoStartOn is null
            // and the menu shows the item unchecked.
            _ = RefreshAutoStart();
        }

        /// <summary>
        /// Creates a menu item that runs the given action on click, appends it to the menu and
        /// returns it.
        /// </summary>
        ToolStripMenuItem Add(string text, Action a)
        {
            var item = new ToolStripMenuItem(text);
            item.Click += (s, e) => a();
            _menu.Items.Add(item);
            return item;
        }

        /// <summary>Whether the app starts with Windows (cached).</summary>
        bool? _autoStart;
        /// <summary>
        /// Null until RefreshAutoStart has finished at least once.
        /// </summary>
        public bool? AutoStartOn => _autoStart;
        public async Task RefreshAutoStart()
        {
            // The read runs on the thread pool; any failure is cached as off.
            try { _autoStart = await Task.Run(() => AutoStart.IsEnabled); } catch { _autoStart = false; }
            RefreshMenu();
        }
        public async Task<bool> SetAutoStart(bool on)
        {
            try
            {
                // When the app is installed, the installed executable path is registered;
                // otherwise null is passed to Enable.
                await Task.Run(() => { if (on) AutoStart.Enable(Installer.IsInstalled ? Installer.InstalledExe : null); else AutoStart.Disable(); });
                // The cache and the menu change only after the call succeeds; on failure the old
                // state stays and an error is shown.
                _autoStart = on; RefreshMenu(); SettingsChanged?.Invoke();
                return true;
            }
            catch (Exception ex) { Ui.Error("Não foi possível alterar", ex.Message); return false; }
        }
        /// <summary>
        /// An unknown state counts as off, so a toggle before the first read completes turns
        /// autostart on.
        /// </summary>
        async Task ToggleAutoStart() => await SetAutoStart(!(_autoStart ?? false));

        /// <summary>
        /// Rebuilds the menu's live text and checkmarks from the current state.
        /// </summary>
        void RefreshMenu()
        {
            var g = GameMode.Current;
            _statusItem.Text = "IxsaLio v" + Brand.Version;
            // There are three states: an active session shows the game name, otherwise the text
            // depends on whether automatic Game Mode is waiting or off.
            _gameItem.Text = g != null ? "● Modo Jogo ativo: " + g.Game
                : GameMode.AutoEnabled ? "Modo Jogo: aguardando um jogo" : "Modo Jogo: desligado";
            _gameItem.ForeColor = g != null ? Theme.Good : Theme.Dim;
            _autoItem.Checked = GameMode.AutoEnabled;
            _startItem.Checked = _autoStart ?? false; _alertsItem.Checked = Alerts;
        }

        /// <summary>Balloon notification. <paramref name="onClick"/>, if given, runs when the balloon is clicked.</summary>
        public void Balloon(string title, string text, ToolTipIcon icon = ToolTipIcon.Info, Action onClick = null)
        {
            // The click action is stored before either display path, so it works with the branded
            // and the plain balloon alike.
            _balloonAction = onClick;
            if (BrandBalloon(title, text)) return;
            // Plain balloon with a 6000 ms timeout; display errors are swallowed.
            try { _icon.ShowBalloonTip(6000, title, text, ToolTipIcon.None); } catch { }
        }

        /// <summary>
        /// Balão clássico da Shell_NotifyIcon com o ícone do app no lugar do ícone padrão
        /// (NIIF_USER + NIIF_LARGE_ICON). A janela e o id do ícone vêm dos campos internos do NotifyIcon.
        /// Devolve false se não der, e aí o balão comum é usado.
        /// </summary>
        bool BrandBalloon(string title, string text)
        {
            // Reads NotifyIcon's private id and window fields by reflection to reach the shell
            // icon that NotifyIcon already registered.
            try
            {
                var t = typeof(NotifyIcon);
                var idField = t.GetField("id", BindingFlags.NonPublic | BindingFlags.Instance);
                var window = t.GetField("window", BindingFlags.NonPublic | BindingFlags.Instance)
                    ?.GetValue(_icon) as NativeWindow;
                var icon = BalloonIcon();
                // If any piece is missing (field, window handle or icon), it returns false so the
                // caller falls back.
                if (idField == null || window == null || window.Handle == IntPtr.Zero || icon == null) return false;
                var data = new NOTIFYICONDATA
                {
                    hWnd = window.Handle, uID = (int)idField.GetValue(_icon),
                    uFlags = 0x10,          // NIF_INFO
                    szTip = "",
                    szInfo = text ?? "", szInfoTitle = title ?? "", uTimeoutOrVersion = 6000,
                    dwInfoFlags = 0x24,     // NIIF_USER(4) + NIIF_LARGE_ICON(32)
                    hBalloonIcon = icon.Handle,
                };
                // cbSize is the marshaled size of this struct, which the shell uses to know which
                // fields are present.
                data.cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA));
                // NIM_MODIFY attaches the balloon to the existing icon instead of adding a second
                // one; the shell's result becomes the return value.
                return Shell_NotifyIcon(1 /*NIM_MODIFY*/, ref data);
            }
            catch { return false; }
        }

        void OnGameStarted(GameSession s)
        {
            // The green-dot icon is built on the first game and cached in _active.
            _icon.Icon = _active ?? (_active = MakeActiveIcon());
            // NotifyIcon rejects tooltip text of 64 characters or more, so long game names are
            // cut.
            _icon.Text = Clip("Modo Jogo ativo: " + s.Game);
            if (Alerts) Balloon("Modo Jogo ativado — " + s.Game,
                "Energia no máximo, " + s.RamFreedMb + " MB de RAM liberados e " + s.Lowered + " programas em segundo plano com prioridade menor. Tudo volta ao normal quando o jogo fechar.");
            RefreshMenu();
        }

        void OnGameEnded(GameSession s)
        {
            _icon.Icon = _normal; _icon.Text = "IxsaLio";
            // The test is taken and cleared so it is reported for this session only.
            var test = _testDone; _testDone = null;
            // The heat warning is computed only for sessions of at least 5 minutes.
            string heat = (s.End - s.Start).TotalMinutes >= 5
                ? SessionLog.HeatWarning(s.CpuTMax, s.GpuTMax) : null;
            // Shared click action for the end-of-session balloons.
            Action open = () => { _form.ShowFromTray(); _form.OpenWebPage("Meus jogos"); };
            // Jogo em tela cheia exclusiva não deixa o overlay aparecer por cima — quem não sabe disso
            // acha que o overlay está quebrado. Avisa na primeira sessão, com um clique que resolve.
            try
            {
                // Only sessions not already marked exclusive and run by java or javaw are
                // rechecked, case-insensitively.
                if (!s.Exclusive && (string.Equals(s.Exe, "javaw", StringComparison.OrdinalIgnoreCase) || string.Equals(s.Exe, "java", StringComparison.OrdinalIgnoreCase)))
                {
                    // Minecraft Java: o "tela cheia exclusiva" vive no options.txt do jogador, não na janela em si.
                    string opt = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft", "options.txt");
                    // Needs an exact "fullscreen:true" line after trimming; any read error is
                    // ignored by the surrounding catch.
                    if (System.IO.File.Exists(opt) && System.IO.File.ReadAllLines(opt).Any(l => l.Trim() == "fullscreen:true"))
                        s.Exclusive = true;
                }
            }
            catch { }
            // Set only the first time a given executable runs exclusive with the overlay on.
            bool asked = false;
            if (s.Exclusive && Overlay.Enabled)
            {
                // Guarda os últimos jogos que rodaram em tela cheia exclusiva e avisa uma vez por jogo.
                var games = (Settings.Get("exclusivo.jogos", null) ?? "").Split('|').Where(x => x.Length > 0).ToList();
                // The list is kept newest first with at most 5 entries: "A|B|C|D|E" plus F becomes
                // "F|A|B|C|D".
                if (!games.Contains(s.Game)) { games.Insert(0, s.Game); Settings.Set("exclusivo.jogos", string.Join("|", games.Take(5))); }
                // One flag per executable, falling back to the game name, so the notice appears
                // once for each game.
                string k = "aviso.exclusivo." + (s.Exe ?? s.Game);
                // The flag is written before the balloon shows, so the notice never repeats even
                // if it is not seen.
                if (Settings.Get(k, null) != "1") { Settings.Set(k, "1"); asked = true; }
            }
            // Stutter text only when there were at least 3 drops in a session of at least 3
            // minutes.
            string thief = s.Drops >= 3 && (s.End - s.Start).TotalMinutes >= 3 ? GameWatch.Describe(s.Thief, s.Drops) : null;
            // Only the first applicable balloon shows: FPS test, heat, exclusive-fullscreen
            // notice, stutter, then the plain summary. Only that last one depends on Alerts.
            if (test != null)
            {
                // Prova do valor — a comparação contra o primeiro teste deste mesmo jogo.
                var prev = FpsTest.All().Where(t => t.Game == test.Game).OrderBy(t => t.When).FirstOrDefault();
                // Compares against the earliest stored test for the game. Example: first 80 FPS,
                // now 92 gives round(12*100/80) = 15, shown as "+15%". When the earliest test is
                // this one, the gain stays 0 and the text invites a second test.
                int gain = prev != null && prev.When < test.When && prev.Avg > 0
                    ? (int)Math.Round((test.Avg - prev.Avg) * 100.0 / prev.Avg) : 0;
                Balloon("Teste de FPS: " + test.Game, "Média de " + test.Avg + " FPS (pior 5%: " + test.Low + ")." +
                    (prev != null && prev.When < test.When
                        ? " " + (gain >= 0 ? "+" : "") + gain + "% em relação ao primeiro teste."
                        : " Faça outro depois de otimizar para comparar."), ToolTipIcon.Info, open);
            }
            else if (heat != null)
            {
                Balloon("Seu PC esquentou nesta partida", heat, ToolTipIcon.Warning, open);
            }
            else if (asked)
            {
                Balloon("O overlay não aparece em " + s.Game,
                    "O jogo está em tela cheia exclusiva, que esconde qualquer janela por cima. Clique para ver como resolver em 1 minuto.",
                    ToolTipIcon.Info, open);
            }
            else if (thief != null)
            {
                Balloon("Travadinhas em " + s.Game, thief + " Clique para ver o que fazer.", ToolTipIcon.Warning, open);
            }
            else if (Alerts) Balloon("Modo Jogo encerrado", s.Game + " · " + Format.Duration(s.End - s.Start) + " de jogo. O PC voltou ao normal.");
            RefreshMenu();
        }

        /// <summary>
        /// Cuts text to 63 characters, the longest NotifyIcon tooltip allowed.
        /// </summary>
        static string Clip(string s) => s.Length <= 63 ? s : s.Substring(0, 63);

        /// <summary>
        /// Draws the normal icon at 32×32 with a ring and a green dot in the bottom-right corner;
        /// on any failure it returns the normal icon.
        /// </summary>
        Icon MakeActiveIcon()
        {
            // Just the app's icon with a green dot — with no new files.
            try
            {
                using var bmp = new Bitmap(32, 32);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.DrawIcon(new Icon(_normal, 32, 32), new Rectangle(0, 0, 32, 32));
                    using var ring = new SolidBrush(Theme.Bg);
                    // A 15 px ring in the background colour, then an 11 px dot inset 2 px inside
                    // it, so the dot stands out from the icon beneath.
                    g.FillEllipse(ring, 17, 17, 15, 15);
                    using var dot = new SolidBrush(Theme.Good);
                    g.FillEllipse(dot, 19, 19, 11, 11);
                }
                // GetHicon creates an unmanaged handle; the icon is cloned from it, then the
                // handle is destroyed so it is not kept past this call.
                IntPtr h = bmp.GetHicon();
                using Icon temp = Icon.FromHandle(h);
                Icon nicer = (Icon)temp.Clone();
                Native.DestroyIcon(h);
                return nicer;
            }
            catch { return _normal; }
        }

        /// <summary>Relógio de tarefas leves — roda na thread de UI, e só fora de jogo.</summary>
        void Tick()
        {
            // Counts first, so minutes keep accruing even while the early return below skips every
            // check.
            _minutes++;
            // While a game runs, no check runs and no balloon appears.
            if (GameMode.Current != null) return; // jogando: silêncio total

            // 1) Balanço da semana — o recibo do que o Cylelix fez sozinho.
            if (!_reportChecked && _minutes >= 15) { _reportChecked = true; try { if (Core.WeeklyReport.Due()) ShowWeekly(); } catch { } }

            // 2) Impacto na inicialização.
            if (!_impactChecked && _minutes >= 3)
            {
                // The flag is set before the work, so a failed measurement is not retried in this
                // run.
                _impactChecked = true;
                // This runs at lowest thread priority so the measurement weighs little on the PC;
                // the pool thread gets its priority back afterwards.
                System.Threading.Tasks.Task.Run(() => { try { System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Lowest; Core.StartupImpact.AutoMeasure(); } catch (Exception ex) { Core.Log.Warn("Impacto da inicialização: " + ex.Message); } finally { System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Normal; } });
            }

            // 2b) Backup automático na conta — no máximo 1x por semana e só com a conta ligada e logada.
            //     Roda em background.
            if (!_cloudChecked && _minutes >= 20)
            {
                // One attempt per run, whatever the outcome below.
                _cloudChecked = true;
                if (Core.Account.Enabled && Core.Account.LoggedIn && Core.Settings.Get("nuvem.auto", "1") == "1")
                {
                    DateTime last;
                    // A missing or unparseable date counts as due; otherwise the backup needs 7 or
                    // more days since the stored date.
                    if (!DateTime.TryParse(Core.Settings.Get("nuvem.data", null), out last) || (DateTime.Today - last).TotalDays >= 7)
                        System.Threading.Tasks.Task.Run(() => { try { Cylelix.UI.Web.WebBridge.CloudSave(); } catch (Exception ex) { Core.Log.Warn("Backup automático na conta: " + ex.Message); } });
                }
            }

            // With alerts off, only the background steps above run; everything below is a
            // notification.
            if (!Alerts) return;

            // 3) Reinício pendente / PC ligado há muito tempo.
            if (!_restartChecked && _minutes >= 30)
            {
                // Set before the conditions, so this check runs at most once per run even when it
                // finds nothing.
                _restartChecked = true;
                string today = DateTime.Today.ToString("yyyy-MM-dd");
                // Needs the reminder enabled and no restart reminder shown today.
                if (Core.Settings.Get("aviso.reiniciar", "1") == "1" && Core.Settings.Get("avisos.reiniciar.dia", null) != today)
                {
                    var up = Core.SysInfo.Uptime;
                    bool pending = Core.GamerCheck.RebootPending;
                    // Shows when a reboot is pending or the machine has been up for 7 or more
                    // days.
                    if (pending || up.TotalDays >= 7)
                    {
                        // Stamped before the balloon, so the reminder appears at most once a day.
                        Core.Settings.Set("avisos.reiniciar.dia", today);
                        Balloon("Hora de reiniciar o PC", pending
                            ? "O Windows instalou atualizações e está esperando reiniciar. Reinicie quando terminar o que está fazendo."
                            : "Seu PC está ligado há " + (int)up.TotalDays + " dias. Reiniciar limpa a memória e deixa os jogos mais lisos.");
                        // Ends this tick, so the following checks wait for later minutes instead
                        // of stacking balloons on top of this one.
                        return;
                    }
                }
            }
            // 4) Driver de vídeo velho — 1x por semana.
            if (!_driverChecked && _minutes >= 40)
            {
                // Once per run, regardless of the setting.
                _driverChecked = true;
                if (Core.Settings.Get("aviso.driver", "1") == "1")
                {
                    DateTime last;
                    // Due when no valid date is stored or the last stamp is 7 or more days old.
                    bool weeks = !DateTime.TryParse(Core.Settings.Get("avisos.driver.dia", null), out last) || (DateTime.Today - last).TotalDays >= 7;
                    // The date is stamped before the check, so a week counts as used even if the
                    // check finds nothing or fails.
                    if (weeks) { Core.Settings.Set("avisos.driver.dia", DateTime.Today.ToString("yyyy-MM-dd")); _ = CheckDriver(); }
                }
            }
            // 5) Saúde dos discos — 1x por semana.
            if (!_diskChecked && _minutes >= 50)
            {
                _diskChecked = true;
                // Weekly stamps its key when it returns true, so the disk check runs at most
                // weekly.
                if (Core.Settings.Get("aviso.disco", "1") == "1" && Weekly("avisos.disco.dia")) _ = CheckDisks();
            }
            // 6) Programas desatualizados — 1x por semana.
            if (!_updChecked && _minutes >= 55)
            {
                _updChecked = true;
                // Also requires AppUpdater.Available; Weekly is evaluated last, so it does not
                // stamp the date when an earlier condition fails.
                if (Core.Settings.Get("aviso.programas", "1") == "1" && Core.AppUpdater.Available && Weekly("avisos.programas.dia")) _ = CheckUpdates();
            }
            // 7) Memória cheia — no máximo 1x a cada 30 min, e só com o nome do culpado
            try
            {
                var m = SysInfo.Memory();
                // Alerts from 88% memory load, spaced at least 30 minutes apart.
                if (m.LoadPercent >= 88 && (DateTime.Now - _lastRamAlert).TotalMinutes >= 30)
                {
                    // Stamped before the culprit lookup, so a failed lookup still counts as an
                    // alert.
                    _lastRamAlert = DateTime.Now;
                    string who = null;
                    try
                    {
                        // The top entry by RAM is taken after skipping Memory Compression and the
                        // app's own processes.
                        var top = Core.ProcSnapshot.RamByName(Core.ProcSnapshot.Take()).FirstOrDefault(g =>
                            !g.Item1.Equals("Memory Compression", StringComparison.OrdinalIgnoreCase) &&
                            !g.Item1.StartsWith("cylelix", StringComparison.OrdinalIgnoreCase));
                        // A culprit is named only at 700 MB or more (734,003,200 bytes); otherwise
                        // a generic text is used.
                        if (top != null && top.Item2 >= 700L * 1024 * 1024) who = Core.ProcSnapshot.Pretty(top.Item1) + " está usando " + Core.Format.Bytes(top.Item2) + ". ";
                    }
                    catch { }
                    Balloon("Memória RAM quase cheia (" + m.LoadPercent + "%)",
                        (who ?? "O PC pode ficar lento. ") + "Clique para ver quem está usando e liberar memória.",
                        ToolTipIcon.Warning, () => { _form.ShowFromTray(); _form.OpenWebPage("Saúde do PC"); });
                }
            }
            catch { }
            // 8) Lixo acumulado — 1x por dia
            if (!_junkChecked && _minutes >= 10)
            {
                // Once per run; the date key below limits it further to once a day.
                _junkChecked = true;
                string today = DateTime.Today.ToString("yyyy-MM-dd");
                if (Settings.Get("avisos.lixo", null) != today)
                {
                    // Stamped before the scan, so a failed scan still counts as today's check.
                    Settings.Set("avisos.lixo", today);
                    _ = CheckJunk();
                }
            }
        }

        /// <summary>
        /// Measures junk on a pool thread and offers a quick clean when it reaches at least 1 GiB.
        /// </summary>
        async Task CheckJunk()
        {
            long junk = 0;
            // The pool thread's priority is lowered during the scan and restored in finally,
            // because the thread is reused; a scan error ends quietly.
            try { junk = await Task.Run(() => { Thread.CurrentThread.Priority = ThreadPriority.Lowest; try { return AutoClean.QuickJunk(); } finally { Thread.CurrentThread.Priority = ThreadPriority.Normal; } }); }
            catch { return; }
            // 1L << 30 is 1,073,741,824 bytes. Game Mode is checked again because the scan may
            // have spanned a game start.
            if (junk >= 1L << 30 && GameMode.Current == null)
                Balloon(Format.Bytes(junk) + " de arquivos inúteis", "Temporários e cache acumulados no seu PC. Clique aqui para fazer a limpeza rápida.",
                    ToolTipIcon.Info, () => QuickClean());
        }

        /// <summary>True só se faz mais de 7 dias que avisaram — e marca o agora.</summary>
        static bool Weekly(string key)
        {
            // A stored date 6 days old returns false and keeps it; at 7 days, or with no valid
            // date, it stamps today and returns true.
            DateTime last;
            if (DateTime.TryParse(Core.Settings.Get(key, null), out last) && (DateTime.Today - last).TotalDays < 7) return false;
            Core.Settings.Set(key, DateTime.Today.ToString("yyyy-MM-dd"));
            return true;
        }

        /// <summary>
        /// Reads disk health on the pool and shows at most one warning, or logs that all is fine.
        /// </summary>
        async Task CheckDisks()
        {
            List<DiskHealth> disks;
            try { disks = await Task.Run(() => Health.Disks()); } catch { return; }
            // A game may have started during the read; if so, nothing is shown.
            if (GameMode.Current != null) return;
            // Disco com defeito vem antes de desgaste; desgaste antes de temperatura
            var bad = disks.FirstOrDefault(d => d.Status == "Com defeito") ?? disks.FirstOrDefault(d => d.Status == "Atenção");
            // Only SSDs at 80% wear or more count; the most worn one is picked.
            var worn = disks.Where(d => d.Type == "SSD" && d.Wear >= 80).OrderByDescending(d => d.Wear).FirstOrDefault();
            var hot = disks.FirstOrDefault(d => d.Temperature >= 65);
            Action open = () => { _form.ShowFromTray(); _form.OpenWebPage("Saúde do PC"); };
            // The name is cut to 63 characters in the title only.
            if (bad != null) Balloon("Disco com problema: " + Clip(bad.Name),
                "O Windows marcou o disco como \"" + bad.Status + "\". Faça backup dos seus arquivos importantes o quanto antes.", ToolTipIcon.Warning, open);
            else if (worn != null) Balloon("SSD perto do fim da vida útil",
                "O " + worn.Name + " já está com " + worn.Wear + "% de desgaste. Ainda funciona, mas vale guardar backup e planejar a troca.", ToolTipIcon.Warning, open);
            else if (hot != null) Balloon("Disco quente: " + hot.Temperature + " °C",
                "O " + hot.Name + " está esquentando demais. Confira a ventilação do gabinete.", ToolTipIcon.Warning, open);
            else Log.Info("Saúde dos discos: tudo certo (" + disks.Count + " disco(s))");
        }

        /// <summary>
        /// Lists outdated programs at low priority and offers to update them.
        /// </summary>
        async Task CheckUpdates()
        {
            List<AppUpdate> list;
            try { list = await Task.Run(() => { Thread.CurrentThread.Priority = ThreadPriority.Lowest; try { return AppUpdater.List(null); } finally { Thread.CurrentThread.Priority = ThreadPriority.Normal; } }); } catch { return; }
            // Nothing is shown for a null or empty list, or if a game started during the scan.
            if (list == null || list.Count == 0 || GameMode.Current != null) return;
            // Up to 3 names are shown: with 5 updates, "A, B, C e outros".
            string names = string.Join(", ", list.Take(3).Select(u => u.Name));
            Balloon(list.Count + (list.Count > 1 ? " programas desatualizados" : " programa desatualizado"),
                names + (list.Count > 3 ? " e outros" : "") + ". Programa velho pode ter falha de segurança. Clique para atualizar tudo.",
                ToolTipIcon.Info, () => { _form.ShowFromTray(); _form.OpenWebPage("Atualizar programas"); });
        }

        /// <summary>
        /// Warns when the main GPU's driver is 5 months old or older.
        /// </summary>
        async Task CheckDriver()
        {
            List<GamerCheck.GpuInfo> gpus;
            try { gpus = await Task.Run(() => Wmi.Guard(GamerCheck.ReadGpus, new List<GamerCheck.GpuInfo>(), 8000, "placa de vídeo")); }
            catch { return; }
            // Prefers a dedicated GPU with a known driver date, then any GPU with one.
            var g = gpus.FirstOrDefault(x => x.Dedicated && x.DriverDate != null) ?? gpus.FirstOrDefault(x => x.DriverDate != null);
            if (g == null || GameMode.Current != null) return;
            // Months are approximated as days / 30.4: 200 days gives 6 and warns, 150 days gives 4
            // and stays quiet.
            int months = (int)((DateTime.Now - g.DriverDate.Value).TotalDays / 30.4);
            if (months < 5) return;
            Log.Info("Aviso de driver: " + g.Name + " com driver de " + months + " meses");
            Balloon("Driver de vídeo desatualizado", "O driver da " + g.Name + " é de " + months + " meses atrás. Drivers novos costumam trazer mais FPS e corrigir travadas nos jogos. Clique para atualizar.",
                ToolTipIcon.Info, () => { _form.ShowFromTray(); _form.OpenWebPage("Drivers de vídeo"); });
        }

        /// <summary>
        /// Builds the weekly report at low priority and shows its summary unless a game started
        /// meanwhile.
        /// </summary>
        async Task ShowWeekly()
        {
            WeeklyReport.Data d;
            try { d = await Task.Run(() => { Thread.CurrentThread.Priority = ThreadPriority.Lowest; try { return WeeklyReport.Build(); } finally { Thread.CurrentThread.Priority = ThreadPriority.Normal; } }); }
            catch (Exception ex) { Log.Error("Relatório semanal", ex); return; }
            // Clearing the flag makes a later idle tick try again, since _minutes is already past
            // 15.
            if (GameMode.Current != null) { _reportChecked = false; return; }  // entrou um jogo na hora: avisa outra vez
            // Marked shown only when the balloon is actually about to appear.
            WeeklyReport.MarkShown();
            Log.Info("Relatório da semana avisado");
            Balloon("Seu relatório da semana", WeeklyReport.Summary(d), ToolTipIcon.Info,
                () => { _form.ShowFromTray(); _form.OpenWebPage("Relatório da semana"); });
        }

        /// <summary>
        /// Trims memory on the pool and reports the result in MB; errors are logged.
        /// </summary>
        async Task FreeRam()
        {
            if (_busy) return;
            _busy = true;
            try
            {
                using var self = Process.GetCurrentProcess();
                int me = self.Id;
                // During a game it passes this process's id, otherwise -1.
                long freed = await Task.Run(() => Cleaner.TrimMemory(GameMode.Current != null ? me : -1));
                Balloon("Memória liberada", freed > 0 ? freed + " MB devolvidos ao Windows." : "A memória já estava em ordem.");
            }
            catch (Exception ex) { Log.Error("Bandeja: liberar RAM", ex); }
            finally { _busy = false; }
        }

        /// <summary>
        /// Shows a progress balloon, runs the quick clean on the pool, then shows the amount freed.
        /// </summary>
        async Task QuickClean()
        {
            if (_busy) return;
            _busy = true;
            try
            {
                // No click action, so any pending action from an earlier balloon is dropped.
                Balloon("Limpeza rápida", "Limpando arquivos temporários...");
                long freed = await Task.Run(() => AutoClean.QuickClean());
                Balloon("Limpeza concluída", Format.Bytes(freed) + " liberados.");
            }
            catch (Exception ex) { Log.Error("Bandeja: limpeza", ex); }
            finally { _busy = false; }
        }

        /// <summary>
        /// Only the menu colours follow the theme; the renderer and icons are left as they are.
        /// </summary>
        void OnThemeChanged() { _menu.BackColor = Theme.Card; _menu.ForeColor = Theme.Fore; }

        /// <summary>
        /// Unhooks the theme event, stops the timer and removes the icon from the tray.
        /// </summary>
        public void Dispose()
        {
            Themes.Changed -= OnThemeChanged;
            _timer.Stop(); _timer.Dispose();
            _icon.Visible = false; _icon.Dispose(); _menu.Dispose();
            // When MakeActiveIcon fell back, _active is _normal and is not disposed here.
            if (_active != null && _active != _normal) _active.Dispose();
        }

        // P/Invoke mínimo para o balão com ícone personalizado (ver BrandBalloon). Só o necessário.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct NOTIFYICONDATA
        {
            /// <summary>
            /// Sequential Unicode layout matching the shell's NOTIFYICONDATAW; the fixed string
            /// sizes of 128, 256 and 64 characters give the size that cbSize reports.
            /// </summary>
            public int cbSize;
            public IntPtr hWnd;
            public int uID;
            public int uFlags;
            public int uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
            public int dwState;
            public int dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
            /// <summary>
            /// One field serves as either the balloon timeout or the version, depending on the
            /// message; BrandBalloon uses it as the timeout.
            /// </summary>
            public int uTimeoutOrVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
            public int dwInfoFlags;
            public Guid guidItem;
            /// <summary>
            /// Custom balloon icon, read when dwInfoFlags includes NIIF_USER.
            /// </summary>
            public IntPtr hBalloonIcon;
        }

        /// <summary>
        /// Returns false when the shell rejects the request, which sends Balloon to the plain path.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern bool Shell_NotifyIcon(int msg, ref NOTIFYICONDATA data);
    }
}
