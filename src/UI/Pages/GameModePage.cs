/*
 * Runs the game-mode settings page: the automatic game-mode switch, a ping test over
 * PingTest.Targets, tray, startup and alert options, the list of recognised games, and the latest
 * sessions. RunPing fills the shared _ping list one target at a time, and after each result
 * RenderPing and the PingColor callback rebuild the table from that list; the _pinging flag
 * controls the placeholder text. The constructor subscribes to static GameMode and TrayIcon
 * events, and Dispose removes those handlers. The one-second clock runs only between EveryShow and
 * Hidden. GameStatusCard draws the live session state, and SettingRow is a titled row with its own
 * toggle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI.Pages
{
    public class GameModePage : Page
    {
        readonly GameStatusCard _status = new GameStatusCard();
        readonly ActionCard _pingCard;
        /// <summary>
        /// Six weights, one for each of the six header columns set on _pingTable in the
        /// constructor.
        /// </summary>
        readonly InfoTable _pingTable = new InfoTable { ColWeights = new[] { 1.5f, 2.1f, 0.8f, 0.8f, 0.7f, 0.9f }, LeftCols = 2 };
        /// <summary>
        /// Holds the current run's results in the order they arrive. It is cleared at the start of
        /// each run, and rows and colours look results up by target, so a target without a result
        /// shows placeholders.
        /// </summary>
        readonly List<PingResult> _ping = new List<PingResult>();
        /// <summary>
        /// Not readonly because BuildGames replaces this card whenever the custom game list
        /// changes.
        /// </summary>
        ActionCard _gamesCard;
        readonly ActionCard _historyCard;
        readonly InfoTable _historyTable = new InfoTable { ColWeights = new[] { 1.6f, 1.2f, 1f, 1f } };
        readonly SettingRow _trayRow, _startRow, _alertsRow;
        /// <summary>
        /// Its tick only repaints the status card while a session is running, so the "Jogando há"
        /// duration keeps moving.
        /// </summary>
        readonly System.Windows.Forms.Timer _clock = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// Set for the whole of a run. It makes a second RunPing call return immediately, and it
        /// switches RenderPing's empty rows from "—" to "..." and "aguardando".
        /// </summary>
        bool _pinging;

        public GameModePage()
            : base("Modo Jogo", "Quando um jogo abre, o Cylelix deixa o PC focado nele. Quando fecha, tudo volta ao normal sozinho.")
        {
            // This header button and the card's "Testar agora" button both start RunPing, and the
            // _pinging guard lets only one run proceed at a time.
            Header.AddButton("Testar ping", "gauge", ButtonKind.Primary, () => RunPing());

            // After storing the setting, RefreshState reads GameMode.AutoEnabled back, so the
            // switch and drawing reflect the stored value rather than the click alone.
            _status.Toggled += delegate(bool on)
            {
                GameMode.AutoEnabled = on;
                _status.RefreshState();
                Ui.Status(on ? "Modo Jogo automático ligado." : "Modo Jogo automático desligado.", false);
            };
            Body.Add(_status);

            Body.Add(new SectionHeader("Teste de ping", "Mede o atraso até os servidores de jogos em São Paulo. Feche downloads e streams antes para um resultado justo."));
            _pingCard = new ActionCard("Servidores de jogos no Brasil", "Ping é o tempo de ida e volta até o servidor. Variação alta causa \"teleporte\" e travadinhas; perda de pacotes causa desconexões.", "wifi");
            _pingTable.Header = new[] { "Servidor", "Jogos", "Ping", "Variação", "Perda", "Qualidade" };
            _pingTable.CellColor = PingColor;
            _pingCard.SetExtra(_pingTable);
            _pingCard.AddButton("Testar agora", "gauge", ButtonKind.Primary, () => RunPing());
            _pingCard.AddButton("Melhorar a conexão", "wifi", ButtonKind.Secondary, () => { if (Ui.Main != null) Ui.Main.Navigate("Rede"); });
            Body.Add(_pingCard);
            // The first render has an empty _ping and _pinging false, so each target appears with
            // dashes only.
            RenderPing();

            Body.Add(new SectionHeader("Em segundo plano", "Para o Modo Jogo funcionar sozinho, o Cylelix precisa estar aberto perto do relógio (gasta quase nada)."));
            _trayRow = new SettingRow("Ao fechar, continuar perto do relógio", "O X esconde a janela em vez de fechar. Para sair de vez: botão direito no ícone → Sair.", "monitor");
            _trayRow.Switch.Checked = TrayIcon.CloseToTray;
            _trayRow.Switch.Toggled += delegate(bool on) { TrayIcon.CloseToTray = on; _trayRow.Switch.Checked = on; };
            Body.Add(_trayRow);
            _startRow = new SettingRow("Iniciar com o Windows", "Abre escondido perto do relógio quando você liga o PC, sem pedir permissão toda vez.", "power");
            // The switch is Busy while SetAutoStart is awaited. Afterwards Checked comes from
            // tray.AutoStartOn rather than from on, so a change that did not take effect puts the
            // switch back; a null AutoStartOn counts as off.
            _startRow.Switch.Toggled += async delegate(bool on)
            {
                TrayIcon tray = Ui.Main != null ? Ui.Main.Tray : null;
                if (tray == null) return;
                _startRow.Switch.Busy = true;
                if (await tray.SetAutoStart(on)) Ui.Status(on ? "O Cylelix vai abrir junto com o Windows." : "O Cylelix não abre mais com o Windows.", false);
                _startRow.Switch.Busy = false;
                _startRow.Switch.Checked = tray.AutoStartOn == true;
            };
            Body.Add(_startRow);
            _alertsRow = new SettingRow("Avisos perto do relógio", "Avisa quando a RAM está quase cheia ou quando tem mais de 1 GB de lixo. Nunca durante o jogo.", "info");
            _alertsRow.Switch.Checked = TrayIcon.Alerts;
            _alertsRow.Switch.Toggled += delegate(bool on) { TrayIcon.Alerts = on; _alertsRow.Switch.Checked = on; };
            Body.Add(_alertsRow);

            Body.Add(new SectionHeader("Jogos", null));
            // Called here so the first games card lands after the "Jogos" header and before the
            // history card added next.
            BuildGames();

            _historyCard = new ActionCard("Últimas partidas", null, "clock");
            _historyTable.Header = new[] { "Jogo", "Quando", "Duração", "RAM liberada" };
            _historyCard.SetExtra(_historyTable);
            Body.Add(_historyCard);
            RenderHistory();

            // Static events outlive the page, so Dispose removes these same handlers; one handler
            // serves both start and end.
            GameMode.Started += OnGame;
            GameMode.Ended += OnGame;
            TrayIcon.SettingsChanged += OnTraySettings;
            _clock.Tick += delegate { if (GameMode.Current != null) _status.Invalidate(); };
        }

        void OnGame(GameSession s)
        {
            // The event handler only queues work through Ui.Post. The IsDisposed check covers work
            // that runs after the page has been disposed.
            Ui.Post(delegate
            {
                if (IsDisposed) return;
                _status.RefreshState();
                RenderHistory();
            });
        }

        void OnTraySettings()
        {
            Ui.Post(delegate { if (IsDisposed) return; SyncToggles(); });
        }

        void SyncToggles()
        {
            _status.RefreshState();
            _trayRow.Switch.Checked = TrayIcon.CloseToTray;
            _alertsRow.Switch.Checked = TrayIcon.Alerts;
            _startRow.Switch.Checked = Ui.Main != null && Ui.Main.Tray != null && Ui.Main.Tray.AutoStartOn == true;
        }

        protected override void FirstShow()
        {
            TrayIcon tray = Ui.Main != null ? Ui.Main.Tray : null;
            // SyncToggles is posted once the auto-start refresh task finishes, whatever its
            // outcome, so the startup switch can show the freshly read state.
            if (tray != null) tray.RefreshAutoStart().ContinueWith(delegate { Ui.Post(delegate { SyncToggles(); }); });
        }

        protected override void EveryShow()
        {
            SyncToggles();
            RenderHistory();
            // Paired with Hidden, which stops the clock, so no repaint ticks happen while the page
            // is not shown.
            _clock.Start();
        }

        public override void Hidden()
        {
            _clock.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                GameMode.Started -= OnGame;
                GameMode.Ended -= OnGame;
                TrayIcon.SettingsChanged -= OnTraySettings;
                _clock.Dispose();
            }
            base.Dispose(disposing);
        }

        async System.Threading.Tasks.Task RunPing()
        {
            if (_pinging) return;
            _pinging = true;
            try
            {
                // Clearing and rendering before the first await turns every row into "..." and
                // "aguardando" straight away.
                _ping.Clear();
                RenderPing();
                foreach (PingTarget t in PingTest.Targets)
                {
                    Ui.Status("Medindo ping: " + t.Name + "...", true);
                    // Targets are measured one after another on the thread pool, and each result
                    // is rendered as soon as it arrives, so rows fill in order.
                    PingResult r = await System.Threading.Tasks.Task.Run(() => PingTest.Run(t));
                    _ping.Add(r);
                    RenderPing();
                }
                // Targets without an average, and any whose name contains "referência", are left
                // out, so a reference target is never reported as the best server.
                List<PingResult> real = _ping.Where(p => p.Avg.HasValue && !p.Target.Name.Contains("referência")).ToList();
                // Interception takes priority over "no response", which takes priority over
                // reporting the best server.
                if (_ping.Any(p => p.Intercepted))
                    Ui.Status("Alguns servidores não puderam ser medidos: um proxy, VPN ou antivírus está respondendo no lugar deles.", false);
                else if (real.Count == 0)
                    Ui.Status("Nenhum servidor respondeu. Verifique a internet.", false);
                else
                {
                    // Lowest average wins: with averages of 12 ms and 25 ms, the 12 ms server is
                    // reported.
                    PingResult best = real.OrderBy(p => p.Avg).First();
                    Ui.Status(string.Format("Ping concluído. Melhor: {0} com {1:0} ms.", best.Target.Name, best.Avg), false);
                }
            }
            catch (Exception ex) { Ui.Status("Pronto", false); Ui.Error("Teste de ping", ex.Message); }
            finally { _pinging = false; }
        }

        void RenderPing()
        {
            var rows = new List<string[]>();
            foreach (PingTarget t in PingTest.Targets)
            {
                // A target with no entry yet shows placeholders, which depend on whether a run is
                // in progress.
                PingResult r = _ping.FirstOrDefault(p => p.Target == t);
                if (r == null)
                    rows.Add(new[] { t.Name, t.Games, _pinging ? "..." : "—", "—", "—", _pinging ? "aguardando" : "—" });
                else
                {
                    string ping = r.Avg.HasValue ? string.Format("{0:0} ms", r.Avg) : "—";
                    // A trend arrow appears only for a change of at least 3 ms. For example, Avg
                    // 40 and Previous 46 give d = -6 and " ▼6", while 41 against 40 adds nothing.
                    if (r.Avg.HasValue && r.Previous.HasValue)
                    {
                        double d = r.Avg.Value - r.Previous.Value;
                        if (Math.Abs(d) >= 3) ping += d < 0 ? string.Format(" ▼{0:0}", -d) : string.Format(" ▲{0:0}", d);
                    }
                    // Loss is shown only when an average exists; otherwise it is a dash, like the
                    // ping itself.
                    rows.Add(new[] { t.Name, t.Games, ping, r.Jitter.HasValue ? string.Format("{0:0} ms", r.Jitter) : "—",
                        r.Avg.HasValue ? string.Format("{0:0}%", r.LossPct) : "—", r.Quality });
                }
            }
            _pingTable.SetRows(rows);
            _pingCard.Relayout();
        }

        Color PingColor(int row, int col)
        {
            // Rows map to targets by index, matching the order RenderPing builds them in.
            if (row >= PingTest.Targets.Count) return Theme.Fore;
            if (col == 1) return Theme.Dim;
            PingResult r = _ping.FirstOrDefault(p => p.Target == PingTest.Targets[row]);
            if (r == null || col < 2) return Theme.Fore;
            // Column 0 stays Fore and column 1 Dim. Ping and quality fall to default and are
            // coloured by the Quality text, where any unlisted text is Bad. Jitter above 15 ms is
            // Warn, and a null Jitter compares false and stays Fore. Loss of 5% or more is Bad,
            // and any other loss above zero is Warn.
            switch (col)
            {
                default: return r.Quality == "Ótimo" ? Theme.Good : r.Quality == "Bom" ? Theme.Accent2 : r.Quality == "Regular" ? Theme.Warn : r.Quality == "Não medido" ? Theme.Dim : Theme.Bad;
                case 3: return r.Jitter > 15 ? Theme.Warn : Theme.Fore;
                case 4: return r.LossPct >= 5 ? Theme.Bad : r.LossPct > 0 ? Theme.Warn : Theme.Fore;
            }
        }

        void BuildGames()
        {
            // Built-in names are de-duplicated before counting and listing, so the title count is
            // distinct built-in names plus every custom entry.
            List<string> known = GameMode.BuiltIn.Select(g => g.Name).Distinct().ToList();
            List<KnownGame> mine = GameMode.CustomGames;
            // The previous card is kept so its replacement can go into the same child position.
            ActionCard old = _gamesCard;
            _gamesCard = new ActionCard(
                "Jogos reconhecidos (" + (known.Count + mine.Count) + ")",
                string.Join("  ·  ", known) +
                (mine.Count > 0 ? "\n\nAdicionados por você: " + string.Join("  ·  ", mine.Select(g => g.Name)) : "") +
                "\n\nSeguro para anti-cheat: o Cylelix nunca abre, altera ou injeta nada no jogo. Ele só libera o resto do PC (energia no máximo, RAM devolvida e navegadores/atualizadores com prioridade menor).",
                "gamepad");
            _gamesCard.AddButton("Adicionar jogo (.exe)", "folder", ButtonKind.Primary, AddGame);
            foreach (KnownGame c in mine)
            {
                // Each remove button captures its own game's exe, used to remove it, and its name,
                // used for the label and status.
                string exe = c.Exe, name = c.Name;
                // Long names are cut for the button: a 30-character name becomes its first 22
                // characters plus "…".
                _gamesCard.AddButton("Remover " + (name.Length > 22 ? name.Substring(0, 22) + "…" : name), "trash", ButtonKind.Ghost, delegate
                {
                    GameMode.RemoveCustom(exe);
                    BuildGames();
                    Ui.Status(name + " removido da lista.", false);
                });
            }
            Body.SuspendLayout();
            if (old == null) Body.Controls.Add(_gamesCard);
            else { int idx = Body.Controls.GetChildIndex(old); Body.Controls.Remove(old); old.Dispose(); Body.Controls.Add(_gamesCard); Body.Controls.SetChildIndex(_gamesCard, idx); }
            Body.ResumeLayout();
            Body.PerformLayout();
        }

        void AddGame()
        {
            using (var dlg = new OpenFileDialog { Title = "Escolha o .exe do jogo", Filter = "Programas (*.exe)|*.exe" })
            {
                // Cancelling the dialog leaves the list unchanged.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // If AddCustom throws, the list is not rebuilt and its message is shown in an
                    // error.
                    GameMode.AddCustom(dlg.FileName);
                    BuildGames();
                    Ui.Status("Jogo adicionado. O Modo Jogo vai ligar sozinho quando ele abrir.", false);
                }
                catch (Exception ex) { Ui.Error("Não foi possível adicionar", ex.Message); }
            }
        }

        void RenderHistory()
        {
            // At most 8 sessions are shown, each with its duration taken as End minus Start.
            var rows = GameMode.History(8).Select(s => new[]
            {
                s.Game,
                s.Start.ToString("dd/MM HH:mm"),
                Format.Duration(s.End - s.Start),
                s.RamFreedMb + " MB"
            }).ToList();
            // An empty history still gets one row with four cells, so the table keeps its columns.
            if (rows.Count == 0) rows.Add(new[] { "Nenhuma partida ainda", "—", "—", "—" });
            _historyTable.SetRows(rows);
            _historyCard.Relayout();
        }
    }

    public class GameStatusCard : Card, IAutoHeight, IAmbient
    {
        /// <summary>
        /// The switch only raises this event and does not change GameMode itself. The page stores
        /// the setting and calls RefreshState.
        /// </summary>
        public event Action<bool> Toggled;
        readonly Toggle _switch = new Toggle();

        public GameStatusCard()
        {
            _switch.Checked = GameMode.AutoEnabled;
            _switch.Toggled += delegate(bool on) { if (Toggled != null) Toggled(on); };
            Controls.Add(_switch);
        }

        /// <summary>
        /// Fixed scaled height, whatever the width.
        /// </summary>
        public int HeightFor(int width) { return Theme.S(150); }

        public void RefreshState()
        {
            _switch.Checked = GameMode.AutoEnabled;
            // Asks Anim for frames, since turning automatic mode on or off changes whether the
            // rings in OnPaint animate.
            Anim.Request(this);
            Invalidate();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            if (_switch != null) _switch.Location = new Point(Width - Theme.S(26) - _switch.Width, Theme.S(30));
            base.OnLayout(e);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible) Anim.Request(this);
        }

        /// <summary>
        /// The non-short-circuit | makes both base.Step and KeepAmbient run every frame, and the
        /// card keeps animating while either wants more.
        /// </summary>
        public override bool Step(float dt) { return base.Step(dt) | Anim.KeepAmbient(this); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            GameSession session = GameMode.Current;
            bool auto = GameMode.AutoEnabled;
            Color c = session != null ? Theme.Good : auto ? Theme.Accent2 : Theme.Faint;
            PointF center = new PointF(Theme.S(74), Height / 2f);
            // Three rings have phases a third apart. Each one grows from S(30) to S(64) and fades
            // from alpha 120 to 0. For example, with Anim.Now = 1 at speed 0.45, ring 1 has t ≈
            // 0.78, radius ≈ S(56.6) and alpha 26. An active session doubles the speed.
            if (auto && Anim.Mode != AnimMode.Off)
            {
                float speed = session != null ? 0.9f : 0.45f;
                for (int i = 0; i < 3; i++)
                {
                    float t = (Anim.Now * speed + i / 3f) % 1f;
                    float r = Theme.S(30) + t * Theme.S(34);
                    using (var p = new Pen(Theme.A(c, (int)(120 * (1f - t))), Theme.Sf(1.5f)))
                        g.DrawEllipse(p, center.X - r, center.Y - r, r * 2, r * 2);
                }
            }
            Theme.Glow(g, center, Theme.S(56), c, session != null ? 90 : 50);
            Theme.IconTile(g, new RectangleF(center.X - Theme.S(28), center.Y - Theme.S(28), Theme.S(56), Theme.S(56)), "rocket", c, 1f, Theme.IconBig);
            int x = Theme.S(148);
            // Leaves scaled room on the right for the switch and its "Automático" label, and the
            // title box gets 120 of that back.
            int textW = Width - x - Theme.S(170);
            string state = session != null ? "ATIVO AGORA" : auto ? "AUTOMÁTICO · AGUARDANDO" : "DESLIGADO";
            Theme.Text(g, state, Theme.Tiny, c, new Rectangle(x, Theme.S(26), textW, Theme.S(16)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            string title = session != null ? session.Game : (auto ? "Pronto para quando você jogar" : "Modo Jogo automático desligado");
            Theme.Text(g, title, Theme.Title, Theme.Fore, new Rectangle(x, Theme.S(42), textW + Theme.S(120), Theme.S(36)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // Null parts are dropped, so zero RAM freed or zero lowered programs leave no empty
            // segment. For example, 0 MB and 3 programs give "Jogando há …  ·  3 programas com
            // prioridade menor  ·  energia no máximo".
            string sub = session != null
                ? string.Join("  ·  ", new[]
                {
                    "Jogando há " + Format.Duration(DateTime.Now - session.Start),
                    session.RamFreedMb > 0 ? session.RamFreedMb + " MB de RAM liberados" : null,
                    session.Lowered > 0 ? session.Lowered + " programas com prioridade menor" : null,
                    "energia no máximo"
                }.Where(delegate(string s) { return s != null; }).ToArray())
                : (auto ? "Abra qualquer jogo da lista abaixo: energia no máximo, RAM liberada e programas de fundo mais leves. Ao fechar o jogo, tudo volta como estava." : "Ligue para o Cylelix preparar o PC sozinho toda vez que um jogo abrir.");
            Theme.Text(g, sub, Theme.Body, Theme.Dim, new Rectangle(x, Theme.S(82), Width - x - Theme.S(30), Theme.S(44)), TextFormatFlags.WordBreak);
            // The label sits right-aligned in a 100-pixel box ending 10 scaled pixels left of the
            // switch, on the same row.
            Theme.Text(g, "Automático", Theme.SmallBold, Theme.Dim, new Rectangle(_switch.Left - Theme.S(110), _switch.Top, Theme.S(100), _switch.Height), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Only lays out and draws the row. Whoever creates it sets the initial Switch state and
    /// handles Switch.Toggled.
    /// </summary>
    public class SettingRow : NControl, IAutoHeight
    {
        readonly string _title, _desc, _glyph;
        public readonly Toggle Switch = new Toggle();
        public SettingRow(string title, string desc, string glyph)
        {
            _title = title;
            _desc = desc;
            _glyph = glyph;
            Controls.Add(Switch);
        }
        public int HeightFor(int width) { return Theme.S(70); }
        protected override void OnLayout(LayoutEventArgs e)
        {
            // Keeps the switch centred vertically and 18 scaled pixels from the right edge.
            Switch.Location = new Point(Width - Theme.S(18) - Switch.Width, (Height - Switch.Height) / 2);
            base.OnLayout(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            Theme.DrawCard(g, new RectangleF(0, 0, Width - 1, Height - 1), Theme.S(12), Theme.Accent, Hover);
            // Icon opacity starts at 0.3 and rises with HoverT by half of its value.
            Theme.IconTile(g, new RectangleF(Theme.S(16), Height / 2f - Theme.S(17), Theme.S(34), Theme.S(34)), _glyph, Theme.Accent2, 0.3f + 0.5f * HoverT);
            int x = Theme.S(66);
            // The text width leaves room for the switch plus 40 scaled pixels, so ellipsis cuts
            // titles before they reach it.
            int w = Width - x - Switch.Width - Theme.S(40);
            Theme.Text(g, _title, Theme.H2, Theme.Fore, new Rectangle(x, Theme.S(13), w, Theme.S(22)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, _desc, Theme.Small, Theme.Dim, new Rectangle(x, Theme.S(36), w, Theme.S(20)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }
}
