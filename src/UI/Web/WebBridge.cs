/*
 * Answers the web page's commands with plain dictionaries and lists that the page reads, and gets
 * its data and actions from the Cylelix.Core engine classes. Init builds the starting state: the
 * license text, hardware facts gathered in parallel tasks, and the navigation menu, which gets
 * web-only entries inserted right after certain pages. Look and SetLook read and save appearance
 * settings, and SetLook checks each value before storing it. Dash, Optimize, Restore and Clean
 * serve the dashboard, and Optimize uses the _busy flag to refuse a second run while one is in
 * progress. Switches reads every on/off switch off the calling thread and pairs each state with
 * its row in SwitchDefs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Cylelix.UI.Web
{
    /// <summary>
    /// O "back" do aplicativo: recebe os comandos do front-end (JavaScript roda dentro do
    /// WebView2), chama o MESMO motor C# que o app WinForms usa e devolve o resultado. Nenhuma
    /// lógica de otimização é reimplementada aqui. Cada função pesada roda em
    /// <c>Task.Run</c>, então a interface não trava durante a otimização, backup ou verificação.
    /// </summary>
    public partial class WebBridge
    {
        private readonly MainForm _main;
        private readonly WebShell _shell;
        /// <summary>
        /// Set only while Optimize runs and cleared in its finally block, so a failed or cancelled
        /// run never leaves the flag stuck on.
        /// </summary>
        private bool _busy;
        private bool _acting;
        private bool _dnsTested;
        private double? _dnsCurrentMs;
        private Cylelix.Core.DiskAnalyzer.Result _disk;
        private CancellationTokenSource _diskCancel;
        private long _diskBytes;
        private bool _toolBusy;
        /// <summary>
        /// Starts at the tick count taken when the bridge is built. Alive(since) tests _lastMsg -
        /// since &gt; 0 instead of comparing the two values directly. In C#'s default unchecked
        /// arithmetic, that difference stays correct after Environment.TickCount wraps past
        /// int.MaxValue, as long as the two ticks are less than about 24.8 days apart.
        /// </summary>
        private int _lastMsg = Environment.TickCount;
        private List<Cylelix.Core.StartupItem> _startup = new List<Cylelix.Core.StartupItem>();
        private List<Cylelix.Core.BloatApp> _apps = new List<Cylelix.Core.BloatApp>();
        private List<Cylelix.Core.CheckResult> _gamer = new List<Cylelix.Core.CheckResult>();
        private List<Cylelix.Core.InstalledProgram> _progs = new List<Cylelix.Core.InstalledProgram>();
        private List<Cylelix.Core.AppUpdate> _upd = new List<Cylelix.Core.AppUpdate>();
        private readonly Dictionary<int, Cylelix.Core.FolderNode> _nodes = new Dictionary<int, Cylelix.Core.FolderNode>();
        private string _diskProgress = "";
        private readonly StringBuilder _toolLog = new StringBuilder();
        public bool Started { get; private set; }
        public bool Alive(int since) { return _lastMsg - since > 0; }

        public WebBridge(MainForm main, WebShell shell)
        {
            _main = main;
            _shell = shell;
        }

        /// <summary>Diz se a página é desenhada pelo front-end web.</summary>
        public static bool Handles(string page)
        {
            // Init uses this test to set the "web" flag on each menu item. Besides a few fixed
            // names, a page counts as web-drawn if it is a key in PageKinds, PageKinds2 or
            // TweakPages.
            return page == "Antes e depois" || page == "Aparência" || page == "Minha conta" || PageKinds.ContainsKey(page) || PageKinds2.ContainsKey(page)
                || page == "Drivers de vídeo" || page == "Painel" || TweakPages.ContainsKey(page);
        }

        private static string Str(Dictionary<string, object> a, string k)
        {
            // Returns null when the dictionary is null, when the key is absent, or when the value
            // is not a string. For example, a numeric value 5 comes back as null, not "5".
            return a != null && a.ContainsKey(k) ? a[k] as string : null;
        }

        /// <summary>
        /// Callers must make sure Expires has a value. The day count is rounded up: 2.3 days left
        /// gives "faltam 3 dias". Anything under one day, including an expiry already past, gives
        /// the "último dia" text.
        /// </summary>
        private static string TrialText(Cylelix.Core.LicenseInfo l)
            => (l.Expires.Value - System.DateTime.UtcNow).TotalDays >= 1
               ? "Teste grátis · faltam " + Math.Ceiling((l.Expires.Value - System.DateTime.UtcNow).TotalDays) + " dias"
               : "Teste grátis · último dia";

        // ---- início -----------------------------------------------------------------------

        private static Dictionary<string, object> Msg(string m) { return new Dictionary<string, object> { { "msg", m } }; }

        /// <summary>Estado inicial da interface: usuário, licença, dados do PC e o menu.</summary>
        private async Task<object> Init()
        {
            Cylelix.Core.LicenseInfo lic = _main.License;
            string name = Cylelix.Core.Account.DisplayName(lic) ?? "Usuário";
            // A null license and a license without an expiry date both get the lifetime text. A
            // dated license shows either the trial countdown or its expiry as a local dd/MM/yyyy
            // date.
            string licText = (lic != null && lic.Expires.HasValue)
                ? (lic.IsTrial ? TrialText(lic) : "Licença até " + lic.Expires.Value.ToLocalTime().ToString("dd/MM/yyyy"))
                : "Licença vitalícia";

            // Memory is read directly on the calling thread. The four slower queries run as
            // separate tasks and are awaited together, so the wait lasts as long as the slowest
            // one, not the sum of all four.
            var mem = Cylelix.Core.SysInfo.Memory();
            var tOs = Task.Run(() => Cylelix.Core.SysInfo.OsName());
            var tGpu = Task.Run(() => Cylelix.Core.SysInfo.GpuNames());
            var tBoard = Task.Run(() => Cylelix.Core.SysInfo.Motherboard());
            var tDrive = Task.Run(() => { var d = Cylelix.Core.SysInfo.SystemDrive; return Cylelix.Core.Format.Bytes(d.AvailableFreeSpace) + " livres de " + Cylelix.Core.Format.Bytes(d.TotalSize); });
            await Task.WhenAll(tOs, tGpu, tBoard, tDrive);
            // Takes the CPU name from the registry entry for processor 0. If the value is missing
            // or not a string, "—" is shown instead; surrounding spaces are trimmed.
            string cpu = (Cylelix.Core.Reg.Get(Cylelix.Core.Hive.HKLM, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString") as string ?? "—").Trim();
            // Only the first name in the comma-separated GPU list is kept: "A, B" becomes "A". A
            // null result becomes an empty string.
            string gpu = (tGpu.Result ?? "").Split(',')[0].Trim();

            var nav = new List<object>();
            foreach (var entry in _main.NavEntries())
            {
                // A non-null first tuple element adds a section header before the page item.
                if (entry.Item1 != null) nav.Add(new Dictionary<string, object> { { "section", entry.Item1 } });
                string n = entry.Item2.Text;
                string ico;
                object kind;
                var item = new Dictionary<string, object>
                {
                    { "name", n }, { "icon", IconMap.TryGetValue(entry.Item2.GlyphChar ?? "", out ico) ? ico : "info" },
                    { "badge", entry.Item2.Badge }, { "web", Handles(n) }
                };
                // The kind is chosen in a fixed order: "Painel" first, then PageKinds, then
                // PageKinds2 (both reuse the same out variable pk), then TweakPages. A page with
                // no match gets no "kind" or "desc" key.
                if (n == "Painel") item["kind"] = "dash";
                else if (PageKinds.TryGetValue(n, out var pk) || PageKinds2.TryGetValue(n, out pk)) { item["kind"] = pk.Item1; item["desc"] = pk.Item2; }
                else if (TweakPages.TryGetValue(n, out var tp)) { item["kind"] = "tweaks"; item["desc"] = tp.Item1; item["title"] = n == "Serviços" ? "Serviços do Windows" : n; }
                nav.Add(item);
                // Extra entries are inserted right after their anchor page so they appear next to
                // it in the menu order.
                if (n == "Painel")
                    nav.Add(new Dictionary<string, object> { { "name", "Antes e depois" }, { "icon", "speed" }, { "web", true }, { "kind", "compare" }, { "badge", "novo" },
                        { "desc", "Compare o seu PC de antes do Cylelix com o de agora: inicialização, memória, programas abertos e FPS dos seus jogos." } });
                // The five game entries are added after every item whose kind is "game". If more
                // than one page has that kind, the five entries appear once after each of them.
                if (item.TryGetValue("kind", out kind) && (kind as string) == "game")
                {
                    nav.Add(new Dictionary<string, object> { { "name", "Turbo por jogo" }, { "icon", "rocket" }, { "web", true }, { "kind", "turbo" }, { "badge", "novo" },
                        { "desc", "Escolha o jogo e o Cylelix prepara tudo de uma vez: ajustes, configuração do jogo, limpeza e memória." } });
                    nav.Add(new Dictionary<string, object> { { "name", "Meus jogos" }, { "icon", "speed" }, { "web", true }, { "kind", "games2" }, { "badge", "novo" },
                        { "desc", "Teste de FPS antes e depois, temperatura de cada partida e o perfil de cada jogo." } });
                    nav.Add(new Dictionary<string, object> { { "name", "Ajustes dos jogos" }, { "icon", "sliders" }, { "web", true }, { "kind", "gamecfg" }, { "badge", "novo" },
                        { "desc", "A configuração certa para o seu PC dentro de cada jogo. O Cylelix mexe só no arquivo de configuração, com o jogo fechado, e dá para desfazer." } });
                    nav.Add(new Dictionary<string, object> { { "name", "Conquistas" }, { "icon", "star" }, { "web", true }, { "kind", "achievements" }, { "badge", "novo" },
                        { "desc", "Medalhas pelo que você já fez com o Cylelix. Compartilhe nos stories." } });
                    nav.Add(new Dictionary<string, object> { { "name", "Cylelix Score" }, { "icon", "trophy" }, { "web", true }, { "kind", "score" }, { "badge", "novo" },
                        { "desc", "A nota do seu PC. Compare com os amigos no ranking e veja o que mais segura o seu desempenho." } });
                }
                // History and weekly report are placed right after the repair page.
                if (n == "Reparo e segurança")
                {
                    nav.Add(new Dictionary<string, object> { { "name", "Histórico" }, { "icon", "clock" }, { "web", true }, { "kind", "history" }, { "badge", "novo" },
                        { "desc", "Tudo o que o Cylelix mudou no seu PC, com data e hora. Desfaça qualquer item com um clique." } });
                    nav.Add(new Dictionary<string, object> { { "name", "Relatório da semana" }, { "icon", "pie" }, { "web", true }, { "kind", "report" }, { "badge", "novo" },
                        { "desc", "O que aconteceu no seu PC nos últimos 7 dias e o que vale fazer agora." } });
                }
                // Video drivers are placed right after the program updates page. Handles lists
                // "Drivers de vídeo" by name so that this entry is drawn by the web page.
                if (n == "Atualizar programas")
                    nav.Add(new Dictionary<string, object> { { "name", "Drivers de vídeo" }, { "icon", "gpu" }, { "web", true }, { "kind", "drivers" }, { "badge", "novo" },
                        { "desc", "Veja se o driver da sua placa NVIDIA, AMD ou Intel está em dia e atualize pelo programa oficial do fabricante." } });
            }
            // The plans entry is hidden only for a valid license with no expiry date. Its "teste"
            // badge appears only for a trial license.
            if (lic == null || !lic.Valid || lic.Expires.HasValue)
                nav.Add(new Dictionary<string, object> { { "name", "Planos" }, { "icon", "key" }, { "web", true }, { "kind", "buy" },
                    { "badge", lic != null && lic.IsTrial ? "teste" : null }, { "desc", "Libere o Cylelix completo neste PC. Escolha o plano e fale com a gente se tiver dúvida." } });
            // Marked hidden so it stays out of the visible menu but can still be opened as a page.
            nav.Add(new Dictionary<string, object> { { "name", "Minha conta" }, { "icon", "user" }, { "web", true }, { "kind", "account" }, { "hidden", true },
                { "desc", "Seu nome, sua foto e sua licença neste PC." } });
            nav.Add(new Dictionary<string, object> { { "name", "Sensores" }, { "icon", "thermo" }, { "web", true }, { "kind", "sensors" }, { "badge", "novo" },
                { "desc", "Temperatura do processador, placa de vídeo, placa-mãe, memórias e SSDs, ventoinhas, voltagens e consumo, ao vivo." } });
            nav.Add(new Dictionary<string, object> { { "name", "Aparência" }, { "icon", "sparkle" }, { "web", true }, { "kind", "look" }, { "badge", "novo" } });

            // "first" is the text before the first space of the display name. RAM is shown in GB
            // with at most one decimal: 16384 MB gives "16" and 12000 MB gives "11.7". Reading
            // .Result here does not block, because every task was already awaited.
            return new Dictionary<string, object> {
                { "look", Look() },
                { "name", name }, { "first", name.Split(' ')[0] }, { "license", licText },
                { "version", Cylelix.Core.Brand.Version }, { "avatar", Cylelix.Core.Account.CachedAvatar }, { "gpu", gpu },
                { "ram", string.Format("{0:0.#} GB no total", mem.TotalMb / 1024d) },
                { "sys", new List<object> { new[]{"Sistema", tOs.Result}, new[]{"Processador", cpu}, new[]{"Placa de vídeo", gpu}, new[]{"Memória", string.Format("{0:0.#} GB", mem.TotalMb / 1024d)}, new[]{"Placa-mãe", tBoard.Result}, new[]{"Disco C:", tDrive.Result}, new[]{"Ligado há", Cylelix.Core.Format.Duration(Cylelix.Core.SysInfo.Uptime)} } },
                { "nav", nav },
            };
        }

        /// <summary>
        /// Guarda a largura que o JS informou para a área visível, convertendo para PIXELS da janela.
        /// O JS mede em px CSS, que não é a mesma coisa que pixel físico quando o WebView está com zoom
        /// maior que 1 ou a janela em dpi acima de 100%.
        /// </summary>
        private void SetRail(Dictionary<string, object> a)
        {
            try
            {
                // If either value is missing or vw is zero or negative, the method returns before
                // touching WebRailPx. The vw check also prevents a division by zero.
                if (!a.ContainsKey("right") || !a.ContainsKey("vw")) return;
                double right = Convert.ToDouble(a["right"]);   // px CSS
                double vw = Convert.ToDouble(a["vw"]);          // px CSS
                if (vw <= 0) return;
                // Scales CSS pixels to window pixels using the client width over the viewport
                // width, rounding up. For example, right=300, vw=1000 and a client width of 1500
                // give ceil(450) = 450 px.
                _main.WebRailPx = (int)Math.Ceiling(right * _shell.ClientSize.Width / vw);
            }
            catch { /* parâmetros inválidos: mantém a margem anterior */ }
        }

        // ---- aparência --------------------------------------------------------------------

        /// <summary>
        /// PC fraco = 4 núcleos ou menos, ou 8 GB de RAM total ou menos.
        /// </summary>
        static bool? _weakPc;
        /// <summary>
        /// Computed on the first read and cached in _weakPc. An exception while reading counts as
        /// false and is cached too, so the check never runs again. The limits are inclusive: 4
        /// cores, or 8192 MB (8 × 1024), still counts as weak.
        /// </summary>
        public static bool WeakPc
        {
            get
            {
                if (_weakPc == null)
                    try { _weakPc = Environment.ProcessorCount <= 4 ||
                                    Cylelix.Core.SysInfo.Memory().TotalMb <= 8 * 1024UL; }
                    catch { _weakPc = false; }
                return _weakPc.Value;
            }
        }

        /// <summary>Modo leve valendo agora: ligado pelo usuário, ou no automático em PC fraco.</summary>
        public static bool LiteOn
        {
            get
            {
                string mode = Cylelix.Core.Settings.Get("web.leve", "auto");
                // "on" forces lite mode and "off" turns it off. Any other stored value, including
                // the default "auto", follows WeakPc.
                return mode == "on" || (mode != "off" && WeakPc);
            }
        }

        private static Dictionary<string, object> Look()
        {
            return new Dictionary<string, object>
            {
                { "theme", Cylelix.Core.Settings.Get("web.tema", "volt") },
                { "accent", Cylelix.Core.Settings.Get("web.acento", "auto") },
                { "anim", Cylelix.Core.Settings.Get("web.anim", LiteOn ? "calm" : "on") },   // on | calm | off
                { "lite", Cylelix.Core.Settings.Get("web.leve", "auto") },   // auto | on | off, a escolha de quem usa
                { "liteOn", LiteOn },            // o que está valendo neste instante
                { "weakPc", WeakPc },            // para a página poder explicar o "Automático"
                { "overlayPos", Overlay.Position }, { "overlayMode", Overlay.Mode }, { "overlayFps", Overlay.ShowFps ? "1" : "0" },
                { "tempAlert", Cylelix.Core.Settings.Get("alerta.temp", "1") },
            };
        }
        private static object SetLook(Dictionary<string, object> a)
        {
            // Each key is checked and saved on its own, so one bad value does not block the
            // others. A rejected value is dropped without any error, and the page sees the result
            // in the Look() that is returned.
            if (a.ContainsKey("theme") && Array.IndexOf(Themes, Str(a, "theme")) >= 0) Cylelix.Core.Settings.Set("web.tema", Str(a, "theme"));
            if (a.ContainsKey("accent"))
            {
                string c = Str(a, "accent") ?? "auto";
                // Accepts only "auto" or a six-digit hex color such as "#1a2B3c"; "#123" is
                // rejected. A non-string value becomes "auto" through Str.
                if (c == "auto" || System.Text.RegularExpressions.Regex.IsMatch(c, "^#[0-9A-Fa-f]{6}$")) Cylelix.Core.Settings.Set("web.acento", c);
            }
            if (a.ContainsKey("anim") && new[] { "on", "calm", "off" }.Contains(Str(a, "anim")))
            {
                string mode = Str(a, "anim");
                // The setting is saved before the WinForms side is updated, so an exception from
                // Anim.SetMode does not undo the saved choice.
                Cylelix.Core.Settings.Set("web.anim", mode);
                try
                {
                    // o WinForms acompanha a escolha feita na página
                    Anim.SetMode(mode == "on" ? "completas" : mode == "calm" ? "leves" : "desligadas");
                }
                catch { }
            }
            if (a.ContainsKey("lite") && new[] { "auto", "on", "off" }.Contains(Str(a, "lite"))) Cylelix.Core.Settings.Set("web.leve", Str(a, "lite"));
            // The overlay position is saved only if it is one of the five fixed corner or edge
            // codes.
            if (a.ContainsKey("overlayPos") && new[] { "tl", "tc", "tr", "bl", "br" }.Contains(Str(a, "overlayPos"))) Overlay.Position = Str(a, "overlayPos");
            if (a.ContainsKey("overlayMode")) Overlay.Mode = Str(a, "overlayMode");
            if (a.ContainsKey("overlayFps")) Overlay.ShowFps = Str(a, "overlayFps") == "1";
            // Any value other than "1" is stored as "0".
            if (a.ContainsKey("tempAlert")) Cylelix.Core.Settings.Set("alerta.temp", Str(a, "tempAlert") == "1" ? "1" : "0");
            return Look();
        }

        // ---- dashboard e otimização em 1 clique -------------------------------------------

        /// <summary>A primeira frase de uma descrição (sem cortar no meio de um número).</summary>
        private static string FirstSentence(string s)
        {
            // Cuts at the first period followed by a space, so a decimal like "1.5" does not end
            // the sentence. "Reduz latência. Requer reinício." gives "Reduz latência.". Text with
            // no such period comes back whole, and null comes back as null.
            int i = (s ?? "").IndexOf(". ", StringComparison.Ordinal);
            return i > 0 ? s.Substring(0, i + 1) : s;
        }
        private static string CatIcon(string cat)
        {
            // Categories not listed here get the "flash" icon.
            if (cat == "Rede") return "network";
            if (cat == "Jogos") return "game";
            if (cat == "Privacidade") return "shield";
            if (cat == "Serviços") return "gear";
            if (cat == "Windows 11") return "windows";
            if (cat == "Mouse e teclado") return "mouse";
            return "flash";
        }

        private async Task<object> Dash()
        {
            // The recommended tweak count and the pending list are built in one task, so both come
            // from the same read of the catalog.
            var tPending = Task.Run(() =>
            {
                var recommended = Cylelix.Core.TweakCatalog.All.Where(t => t.Recommended).ToList();
                return Tuple.Create(recommended.Count, recommended.Where(t => !t.SafeIsApplied()).ToList());
            });
            // The junk total is the sum of Analyze over every quick-clean target, in the same
            // bytes that Clean later reports as freed.
            var tJunk = Task.Run(() => Cylelix.Core.Cleaner.Targets.Where(t => t.QuickClean).Sum(t => Cylelix.Core.Cleaner.Analyze(t)));
            var tPoints = Task.Run(() => Cylelix.Core.SysInfo.RestorePointCount());
            await Task.WhenAll(tPending, tJunk, tPoints);
            // The score uses integer percent, rounded down: 7 of 9 applied gives 700 / 9 = 77. A
            // catalog with no recommended tweaks scores 100.
            int total = tPending.Result.Item1, left = tPending.Result.Item2.Count, done = total - left;
            return new Dictionary<string, object>
            {
                { "score", total == 0 ? 100 : done * 100 / total }, { "applied", done }, { "total", total },
                { "junk", tJunk.Result }, { "points", tPoints.Result },
                { "gameAuto", Cylelix.Core.GameMode.AutoEnabled },
                { "pending", tPending.Result.Item2.Select(t => (object)new Dictionary<string, object>
                    { { "id", t.Id }, { "title", t.Title }, { "desc", FirstSentence(t.Description) }, { "icon", CatIcon(t.Category) }, { "restart", t.NeedsRestart } }).ToList() }
            };
        }

        /// <summary>
        /// Fluxo completo de 1 clique: medição antes (só na primeira vez), ponto de restauração,
        /// limpeza automática e aplicação dos ajustes recomendados.
        /// </summary>
        private async Task<object> Optimize()
        {
            // A second call while a run is in progress is rejected as a cancellation, the same way
            // a declined confirmation is.
            if (_busy) throw new OperationCanceledException();
            var tweaks = Cylelix.Core.TweakCatalog.All.Where(t => t.Recommended).ToList();
            if (!Ui.Confirm("Otimização em 1 clique",
                "O Cylelix vai:\n\n1. Medir o PC agora (para o comparativo Antes x Depois)\n2. Criar um ponto de restauração do Windows\n3. Limpar temporários, cache de atualizações, relatórios de erro e logs antigos\n" + string.Format("4. Aplicar {0} ajustes recomendados (desempenho, jogos, rede, privacidade)\n\nLeva de 1 a 3 minutos. Continuar?", tweaks.Count), "Otimizar", false)) throw new OperationCanceledException();

            _busy = true;
            try
            {
                // The baseline is measured only when no measurement is stored, so the "before"
                // figure for the comparison page is taken just once.
                if (Cylelix.Core.Measurements.Load().Count == 0)
                    Cylelix.Core.Measurements.Save(await Ui.Work("Medindo o PC antes de otimizar...", Cylelix.Core.Measurements.Take));
                // If the safety step fails or is declined, the run stops before any file is
                // cleaned or tweak applied.
                if (!await Ui.EnsureSafetyAsync()) throw new OperationCanceledException();

                long freed = 0;
                // Targets are cleaned one at a time, and the BytesFreed of each is added to the
                // total.
                foreach (var t in Cylelix.Core.Cleaner.Targets.Where(x => x.QuickClean))
                    freed += (await Ui.Work("Limpando: " + t.Name, () => Cylelix.Core.Cleaner.Clean(t))).BytesFreed;

                int applied = 0; bool restart = false;
                foreach (var t in tweaks)
                    if (!await Task.Run(() => t.SafeIsApplied()))
                    {
                        // An exception from Apply is logged and swallowed, so one failing tweak
                        // does not stop the others.
                        await Ui.Work("Aplicando: " + t.Title, () => { try { t.Apply(); } catch (Exception ex) { Cylelix.Core.Log.Error(t.Title, ex); } });
                        // A tweak counts as applied only if it reads as applied after Apply.
                        // Restart becomes true if any such tweak needs a reboot.
                        if (await Task.Run(() => t.SafeIsApplied())) { applied++; restart |= t.NeedsRestart; }
                    }
                return new Dictionary<string, object> { { "msg", string.Format("{0} liberados e {1} ajustes aplicados.", Cylelix.Core.Format.Bytes(freed), applied) }, { "freed", freed }, { "applied", applied }, { "restart", restart } };
            }
            finally { _busy = false; }
        }

        private async Task<object> Restore()
        {
            string err = null;
            // err is set inside the lambda by the out parameter. If it stays null, a generic
            // message is thrown instead.
            if (!await Ui.Work("Criando ponto de restauração...", () => Cylelix.Core.RestorePoint.Create("IxsaLio - ponto manual", out err)))
                throw new InvalidOperationException(err ?? "Não foi possível criar o ponto de restauração.");
            return Msg("Ponto de restauração criado.");
        }

        private async Task<object> Clean()
        {
            // Runs the same quick-clean pass as Optimize, but with its own confirmation, and
            // without the baseline, the restore point or the tweaks.
            if (!Ui.Confirm("Limpar agora", "Vou apagar temporários, caches e logs antigos que podem ser apagados com segurança. Continuar?", "Limpar", false)) throw new OperationCanceledException();
            long freed = 0;
            foreach (var t in Cylelix.Core.Cleaner.Targets.Where(x => x.QuickClean))
                freed += (await Ui.Work("Limpando: " + t.Name, () => Cylelix.Core.Cleaner.Clean(t))).BytesFreed;
            return new Dictionary<string, object> { { "msg", Cylelix.Core.Format.Bytes(freed) + " liberados." }, { "freed", freed } };
        }

        // ---- chaves liga/desliga ----------------------------------------------------------

        private static List<Cylelix.Core.Tweak> Group(params string[] ids)
        {
            // Keeps the order of the ids given. Unknown ids and tweaks that are unavailable, or
            // that throw while checking, are dropped.
            return ids.Select(id => Cylelix.Core.TweakCatalog.All.FirstOrDefault(t => t.Id == id)).Where(t => t != null && SafeAvail(t)).ToList();
        }
        private static bool SafeAvail(Cylelix.Core.Tweak t) { try { return t.IsAvailable(); } catch { return false; } }

        private static string[] SwitchTweaks(string id)
        {
            // Maps a switch id to the tweak ids it controls. An unknown id maps to an empty array.
            if (id == "power") return new[] { "perf.powerplan" };
            if (id == "mouse") return new[] { "game.mouse", "input.usbsuspend" };
            if (id == "net") return new[] { "net.nagle", "net.throttle" };
            return new string[] { };
        }

        private static bool ReadSwitch(string id)
        {
            // Game, overlay and auto-clean switches read their own flags. All other switches are
            // built from tweaks.
            if (id == "game") return Cylelix.Core.GameMode.AutoEnabled;
            if (id == "overlay") return Overlay.Enabled;
            if (id == "clean") return Cylelix.Core.AutoClean.IsEnabled;
            var tw = Group(SwitchTweaks(id));
            // A tweak-based switch is on only if at least one of its tweaks is available and every
            // available one is applied. An empty group reads as off.
            return tw.Count > 0 && tw.All(t => t.SafeIsApplied());
        }
        private async Task<object> Switches()
        {
            // o estado de cada chave é lido fora do UI thread
            var states = await Task.Run(() => SwitchDefs.Select(d =>
            {
                // An exception while reading one switch turns only that switch off; the others are
                // still read.
                try { return ReadSwitch(d[0]); } catch { return false; }
            }).ToList());
            // States come from the same SwitchDefs sequence in the same order, so states[i] lines
            // up with row i. Each row holds id, tag, title and description in positions 0 to 3.
            return SwitchDefs.Select((d, i) => (object)new Dictionary<string, object> { { "id", d[0] }, { "tag", d[1] }, { "title", d[2] }, { "desc", d[3] }, { "on", states[i] } }).ToList();
        }
    }
}
