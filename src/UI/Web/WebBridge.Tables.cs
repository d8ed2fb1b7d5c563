/*
 * Holds the shared lookup tables and a stretch of the command chain for the bridge between the web
 * interface and the engine. Static tables map page titles to descriptions and kinds, line icons to
 * symbol names, and list which commands change the PC, which keys stay local or private, and which
 * processes must never be closed. RunBootBuyAndTelemetry answers boot-care, purchase,
 * page-tracking, satisfaction-survey and server-notice commands and hands every other command to
 * RunSensors. RunSensors answers the sensor commands and returns the NotMine sentinel for anything
 * else. CloseAll is a separate helper that ends every process with a given name.
 */
using Cylelix.Core;
using Cylelix.UI.Pages;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Cylelix.UI.Web
{
    /// <summary>
    /// Ponte entre a interface nova e o motor que já funciona.
    /// O JavaScript manda <c>{id, cmd, args}</c>; aqui roteamos para o mesmo MainForm.PageData
    /// que as telas antigas usavam — então toda a lógica de "fazer" e "desfazer" é compartilhada
    /// e a nova é no máximo igual à antiga, nunca diferente.
    /// </summary>
    public partial class WebBridge
    {
        /// <summary>Número de atendimento pelo WhatsApp.</summary>
        const string SupportWhats = "5500000000000";

        /// <summary>Fecha todos os processos de um nome, liberando o programa.</summary>
        static int CloseAll(string name)
        {
            // All matching processes are fetched once and the same array is used by both passes,
            // so a process started during the wait is not touched.
            var ps = Process.GetProcessesByName(name);
            int n = 0;
            try
            {
                // First pass asks politely: only processes that own a main window receive a close
                // request, and background processes are left for the kill pass.
                foreach (var p in ps)
                {
                    try { if (p.MainWindowHandle != IntPtr.Zero) p.CloseMainWindow(); }
                    catch { /* janela travada: o Kill abaixo resolve */ }
                }
                // One fixed pause of 1.5 seconds covers all processes together, not one pause per
                // process, so the call takes about 1.5 s plus up to 2 s per process that has to be
                // killed.
                Thread.Sleep(1500);
                foreach (var p in ps)
                {
                    try
                    {
                        // Refresh drops the cached process information before the exit check, so
                        // the check reflects the state after the pause.
                        p.Refresh();
                        // Each kill waits at most 2 seconds. The counter rises whether the process
                        // was killed or had already closed; for example, 3 processes where one
                        // closed on request and two were killed return 3, but one whose check
                        // throws is not counted and gives 2.
                        if (!p.HasExited) { p.Kill(); p.WaitForExit(2000); }
                        n++;
                    }
                    catch { /* já saiu sozinho */ }
                }
            }
            finally { foreach (var p in ps) p.Dispose(); }
            // The count reaches the log even when it is zero, which happens when no process had
            // that name.
            Log.Info(String.Format("Fechado pela tela de memória: {0} ({1} processo(s))", name, n));
            return n;
        }
        static bool RankingOn
        {
            // The ranking stays off unless the setting is exactly "1"; the default "0" and any
            // other text, such as "true", count as off.
            get { return Settings.Get("ranking.on", "0") == "1"; }
        }
        /// <summary>
        /// Key is the page title, Item1 the subtitle and Item2 the list of sources for that page's
        /// tweaks. Most entries name a category, but the mouse and keyboard entry uses the form
        /// "Ajustes=" followed by comma-separated tweak ids.
        /// </summary>
        static readonly Dictionary<string, Tuple<string, string[]>> TweakPages =
            new Dictionary<string, Tuple<string, string[]>>
        {
            {"Desempenho e Jogos", Tuple.Create("Ajustes de energia, efeitos visuais e prioridade para jogos.",
                new[] { "Desempenho", "Jogos" })},
            {"Privacidade", Tuple.Create("Menos rastreamento, menos anúncios e menos processos em segundo plano.",
                new[] { "Privacidade" })},
            {"Windows 11", Tuple.Create("Menu do botão direito completo, menos anúncios, Edge sem rodar escondido e outros ajustes do Windows 11.",
                new[] { "Windows 11" })},
            {"Windows 10", Tuple.Create("Menos anúncios, Edge sem rodar escondido e outros ajustes do Windows.",
                new[] { "Windows 11" })},
            {"Rede", Tuple.Create("DNS mais rápido, menos atraso em jogos online e reparo da conexão.",
                new[] { "Rede" })},
            {"Mouse e teclado", Tuple.Create("Menos atraso entre a sua mão e o jogo. Teste a taxa do seu mouse e aplique só o que funciona de verdade.",
                new[] { "Ajustes=game.mouse,input.usbsuspend,input.keydelay,game.stickykeys,input.sens11" })},
            {"Serviços", Tuple.Create("Desative serviços que você não usa. Cada um mostra quando é seguro desligar.",
                new[] { "Serviços" })},
        };

        /// <summary>Converte o nome do ícone de linha no nome do ícone-símbolo da interface.</summary>
        static readonly Dictionary<string, string> IconMap = new Dictionary<string, string>
        {
            {"dashboard","home"},{"chip","chip"},{"bolt","flash"},{"sparkles","broom"},{"power","power"},
            {"rocket","rocket"},{"gamepad","game"},{"mouse","mouse"},{"wifi","network"},{"shield","shield"},
            {"windows","windows"},{"gear","gear"},{"grid","apps"},{"trash","delete"},{"heart","heart"},
            {"lock","lock"},{"gpu","gpu"},{"pie","pie"},{"download","download"},{"settings2","tools"},
            {"key","key"},{"info","info"},
        };

        /// <summary>Comandos que mudam algo no PC.</summary>
        static readonly HashSet<string> Mutating = new HashSet<string>
        {
            "setSwitch","apply","revert","applyRec","optimize","restore","clean","freeRam","measure",
            "importSettings","closeApp","cleanOne","cleanAuto","deepClean","startupSet","appsRemove",
            "dnsSet","dnsTest","flushDns","resetNet","saveName","pickPhoto","removePhoto","logout",
            "wipeLocal","gamerFix","gamerFixAll","uninstall","profileRun","gameSet","gameAdd","gameRemove",
            "diskDelete","upgrade","restorePoint","undoAll","runTool","reboot","historyUndo","historyClear",
            "cloudRestore","gameCfgApply","gameCfgUndo","ramClose","scoreRun"
        };

        /// <summary>
        /// The three theme names the interface can switch between.
        /// </summary>
        static readonly string[] Themes = { "volt", "neon", "eletrico" };

        /// <summary>Interruptores rápidos: id, rótulo, título e descrição.</summary>
        static readonly string[][] SwitchDefs = new[]
        {
            new[]{ "game",    "MODO JOGO",  "Automático",          "Foca o PC no jogo e desfaz tudo ao fechar." },
            new[]{ "net",     "REDE",       "Turbo para jogos",    "Pacotes sem atraso e sem limite de rede nos jogos." },
            new[]{ "power",   "ENERGIA",    "Desempenho máximo",   "O processador fica sempre na velocidade total." },
            new[]{ "clean",   "LIMPEZA",    "Automática",          "Limpa temporários sozinho, toda semana." },
            new[]{ "mouse",   "MOUSE",      "Resposta 1:1",        "Sem aceleração e USB sempre acordado." },
            new[]{ "overlay", "OVERLAY",    "Monitor no jogo",     "CPU, GPU, RAM e temperaturas no canto da tela. Ctrl+Shift+O." },
        };

        /// <summary>Caminho de volta completo, sem abrir a janela antiga.</summary>
        static readonly HashSet<string> UndoKinds = new HashSet<string>
        {
            "tweak-on", "tweak-off", "startup-off", "dns"
        };

        // Resposta para comandos que nenhuma parte da ponte reconhece.
        static readonly Unknown NotMine = new Unknown();

        /// <summary>Páginas simples, sem dados do Windows para ler. Cada uma vira um card.</summary>
        static readonly Dictionary<string, Tuple<string, string>> PageKinds =
            new Dictionary<string, Tuple<string, string>>
        {
            {"Limpeza",        Tuple.Create("clean",    "Remove temporários e caches que só ocupam espaço. Arquivos em uso são pulados sozinhos.")},
            {"Inicialização",  Tuple.Create("startup",  "Cada programa desligado aqui deixa o Windows ligar mais rápido. Nada é apagado.")},
            {"Apps inúteis",   Tuple.Create("apps",     "Apps que vêm com o Windows e você não usa. Todos voltam pela Microsoft Store.")},
            {"Licença",        Tuple.Create("license",  "Sua licença, o ID deste PC e o suporte.")},
            {"Ajuda",          Tuple.Create("help",     "Dúvidas comuns e suporte. Se não achar o que precisa, chame a gente no WhatsApp.")},
        };

        /// <summary>
        /// Maps each security-check id to an icon; any id not listed, including null, falls back to
        /// "shield", the same icon used for "av".
        /// </summary>
        internal static string SecurityIcon(string id) { switch (id) { case "av": return "shield"; case "fw": return "network"; case "wu": return "download"; case "uac": return "user"; case "ss": return "warning"; case "sb": return "power"; case "tpm": return "chip"; case "rdp": return "monitor"; default: return "shield"; } }

        /// <summary>
        /// Returns the value boxed as an object after rounding to one decimal place with the
        /// default midpoint-to-even rule, so 2.25 becomes 2.2 and 2.75 becomes 2.8.
        /// </summary>
        internal static object Round1(double v) { return Math.Round(v, 1); }

        /// <summary>
        /// Second page catalog, keyed by title, with Item1 the card kind and Item2 the subtitle.
        /// Kinds that start with "board:" name a checker board, and the rest name their own card
        /// types as grouped by the inline notes.
        /// </summary>
        static readonly Dictionary<string, Tuple<string, string>> PageKinds2 =
            new Dictionary<string, Tuple<string, string>>
        {
            /* conferências -> cards do classificador */
            {"Checkup Gamer",        Tuple.Create("board:gamer",    "Acha o que tira FPS sem você saber: monitor em 60 Hz, memória lenta, vídeo errado no notebook, driver velho e mais.")},
            {"Segurança do PC",      Tuple.Create("board:security", "Confere se as proteções do Windows estão ligadas. O Cylelix só olha: para corrigir, ele abre a tela certa do Windows.")},

            /* leituras -> cards próprios */
            {"Saúde do PC",          Tuple.Create("health",   "Estado dos discos, da bateria e dos programas que mais pesam agora.")},
            {"Programas instalados", Tuple.Create("programs", "Veja o que ocupa espaço e desinstale o que não usa, com o desinstalador oficial de cada programa.")},
            {"Perfis de 1 clique",   Tuple.Create("profiles", "Escolha como você usa o PC e o Cylelix aplica o pacote certo de ajustes. Dá para trocar a qualquer momento.")},

            /* ações longas -> card com Iniciar + barra de progresso */
            {"Modo Jogo",            Tuple.Create("game",      "Quando um jogo abre, o Cylelix deixa o PC focado nele. Quando fecha, tudo volta ao normal sozinho.")},
            {"Comparar placas",      Tuple.Create("gpu",       "Veja quanto uma placa de vídeo é mais rápida que a outra em jogos. Funciona sem internet.")},
            {"Analisador de disco",  Tuple.Create("disk",      "Descubra o que está enchendo o seu disco: pastas, jogos, vídeos e downloads esquecidos.")},
            {"Atualizar programas",  Tuple.Create("updates",   "Programa desatualizado pode ter falha de segurança. Atualize tudo de uma vez, sem abrir site nenhum.")},

            /* desfazer / restaurar ponto */
            {"Reparo e segurança",   Tuple.Create("tools",     "Ponto de restauração, reparo do Windows, instalação e desfazer alterações.")},
        };

        /// <summary>
        /// Second icon table; several keys share a symbol, such as "ram" and "memory" both giving
        /// "memory" and "restart" and "undo" both giving "restore", and "gamepad" maps to "game"
        /// just as in IconMap.
        /// </summary>
        static readonly Dictionary<string, string> IconMap2 = new Dictionary<string, string>
        {
            {"monitor","monitor"},{"memory","memory"},{"ram","memory"},{"disk","disk"},{"cpu","chip"},
            {"warning","warning"},{"clock","clock"},{"search","search"},{"folder","folder"},{"user","user"},
            {"gauge","speed"},{"hz","monitor"},{"thermo","thermo"},{"restart","restore"},{"undo","restore"},
            {"gamepad","game"},{"check","check"},
        };
        /// <summary>Dados privados da conta do usuário. Nunca entram no espelho compartilhado.</summary>
        static readonly string[] PrivateKeys = { "conta.", "stats.", "licen", "chave", "sessao", "token", "senha", "email" };
        /// <summary>Chaves do que é só deste PC: guarda de modo do jogo, marcas de plano, carimbos.</summary>
        static readonly HashSet<string> LocalOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "modojogo.plano","modojogo.foco.prev","modojogo.dns.prev","inicio.impacto.boot",
            "nuvem.ultimo","nuvem.data","fpsteste.armado",
            "avisos.lixo","avisos.reiniciar.dia","avisos.driver.dia",
        };
        /// <summary>Processos de sistema ou de segurança que nunca aparecem na visão rápida.</summary>
        static readonly HashSet<string> NeverClose = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "explorer","svchost","csrss","winlogon","wininit","lsass","services","smss","dwm","system",
            "registry","audiodg","ctfmon","sihost","fontdrvhost","taskhostw","runtimebroker","searchhost",
            "startmenuexperiencehost","shellexperiencehost","textinputhost","msedgewebview2","ixsalio",
            "securityhealthsystray","msmpeng","nissrv","spoolsv","lsaiso","memory compression","conhost",
        };

        static readonly CultureInfo PtBr = new CultureInfo("pt-BR");
        /// <summary>
        /// Processes excluded from the memory screen, matched case-insensitively by process name
        /// without extension. It goes beyond NeverClose by also listing the idle process,
        /// anti-cheat services, virtual-machine memory hosts and some graphics-driver helpers.
        /// </summary>
        static readonly HashSet<string> NeverCloseRam = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "system","idle","registry","memory compression","csrss","lsass","lsaiso","smss","wininit",
            "winlogon","services","svchost","dwm","explorer","audiodg","fontdrvhost","sihost","ctfmon",
            "searchhost","startmenuexperiencehost","shellexperiencehost","textinputhost","runtimebroker",
            "applicationframehost","dllhost","taskhostw","conhost","spoolsv","wudfhost",
            "msmpeng","mpdefendercoreservice","nissrv","securityhealthservice","securityhealthsystray","smartscreen",
            "vgc","vgtray","easyanticheat","easyanticheat_eos","beservice","battleye","faceit","faceitservice",
            "gameguard","xigncode","nprotect","ixsalio","msedgewebview2",
            "vmmem","vmmemwsl","searchindexer","wmiprvse","lsm","secure system","dashost","igfxem","nvdisplay.container",
        };

        /// <summary>
        /// A null result turns into null so the page can tell a missing score from a zero score;
        /// otherwise each field of the result is copied under a short key.
        /// </summary>
        static object ScoreResultData(ScoreResult r)
        {
            return r == null ? null : (object)D(
                "total", r.Total, "single", r.Single, "multi", r.Multi, "gpu", r.Gpu, "ram", r.Ram,
                "disk", r.Disk, "opt", r.Opt, "cpuName", r.CpuName, "gpuName", r.GpuName,
                "diskKind", r.DiskKind, "ramGb", r.RamGb, "when", r.When);
        }

        /// <summary>
        /// The sent argument is passed through untouched so the caller can report the outcome of a
        /// submission alongside the scores. "best" is read back from the "score.melhor" setting on
        /// every call.
        /// </summary>
        object ScoreData(string sent)
        {
            // Counts as online only when accounts are enabled and the user is logged in; the
            // ranking flag also needs the ranking setting to be on.
            bool online = Account.Enabled && Account.LoggedIn;
            return D(
                "last", ScoreResultData(CylelixScore.Last),
                "best", ScoreResultData(ScoreResult.Load(Settings.Get("score.melhor"))),
                "ranking", RankingOn && online,
                "logged", online,
                "publicName", CylelixScore.PublicName(Account.DisplayName(_main.License)),
                "sent", sent);
        }

        /// <summary>
        /// One link of the command chain: each case returns a reply object, and the default case
        /// delegates so that every unknown command still gets an answer.
        /// </summary>
        private async Task<object> RunBootBuyAndTelemetry(string cmd, Dictionary<string, object> a)
        {
            switch (cmd)
            {
                // Boot data is gathered on the thread pool, keeping the reading of startup state
                // off the calling thread.
                case "bootGet":  return await Task.Run(delegate { return BootData(); });
                case "bootSet":
                    // The new value is stored on the calling thread before the task starts; the
                    // task only builds the reply echoing the requested value.
                    bool bon = Bool(a, "on"); BootCare.On = bon;
                    return await Task.Run(delegate { return D("on", bon); });

                case "buyInfo":  return BuyData();
                case "buyOpen":
                    // The shop page opens only when the site route is asked for and a purchase
                    // address exists; in every other case, including a site request with no
                    // address, the chat route below is used.
                    if (Str(a, "via") == "site" && HasBuyUrl) LicensePage.OpenUrl(Online.BuyUrl);
                    else
                    {
                        // A default greeting replaces a missing message, and the machine id is
                        // always appended so support can tell which PC is writing.
                        string msg = (Str(a, "msg") ?? "Olá! Quero comprar o IxsaLio.") +
                                     "\nID do PC: " + MachineId.Current;
                        // The text is escaped so the line break, spaces and accented letters
                        // survive as a single query parameter.
                        LicensePage.OpenUrl("https://wa.me/" + SupportWhats + "?text=" + Uri.EscapeDataString(msg));
                    }
                    return D("ok", true);

                // The page name is both kept as the current page of the shell and recorded as a
                // usage event.
                case "trackPage":
                    WebShell.Page = Str(a, "name");
                    Usage.Page(Str(a, "name"));
                    return D("ok", true);
                case "npsAsk":
                    // A "later" answer snoozes the survey for seven calendar days. Stored date on
                    // day 1: on day 7 the gap is 6, still under 7, so no prompt; on day 8 the gap
                    // is 7 and the survey may appear again. An empty or malformed date fails to
                    // parse and leaves the survey unsnoozed.
                    DateTime nd; bool jaadiou = DateTime.TryParseExact(Settings.Get("nps.depois", ""), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out nd) && (DateTime.Now.Date - nd.Date).TotalDays < 7;
                    return D("ask", Online.AskNps && !jaadiou);   // só pergunta com o painel de avaliação ligado
                // The date is saved as a fixed year-month-day text, matching the exact format the
                // snooze check parses.
                case "npsLater": Settings.Set("nps.depois", DateTime.Now.ToString("yyyy-MM-dd")); return D("ok", true);
                case "npsSend":
                    // A missing comment is sent as an empty string rather than null.
                    int ns = Int(a, "score"); string nc = Str(a, "comment") ?? "";
                    // A sending failure is caught and returned as ok false with the exception
                    // message, so the page receives an answer instead of a fault.
                    try { await Task.Run(delegate { Online.SendNps(ns, nc); }); return D("ok", true); }
                    catch (Exception ex) { return D("ok", false, "error", ex.Message); }

                case "serverNotice":    // aviso enviado pelo painel
                    // An empty or missing notice turns the banner off; otherwise each absent field
                    // falls back to an empty string, and the kind to "info".
                    string nj = Online.NoticeJson;
                    if (string.IsNullOrEmpty(nj)) return D("on", false);
                    return D("on", true, "id", Online.JsonField(nj, "id") ?? "", "text", Online.JsonField(nj, "text") ?? "",
                        "link", Online.JsonField(nj, "link") ?? "", "kind", Online.JsonField(nj, "kind") ?? "info");

                // Unhandled commands pass down the chain, which ends at RunSensors returning
                // NotMine.
                default: return await RunSensors(cmd, a);
            }
        }
        /// <summary>
        /// Purchase-address availability is read from the online configuration each time, not
        /// cached here.
        /// </summary>
        static bool HasBuyUrl { get { return Online.HasBuyUrl; } }

        // ----------------------------------------------------------------------
        // Cuidar do PC na inicialização
        // ----------------------------------------------------------------------

        static Dictionary<string, object> BootData()
        {
            // Combines the boot-care switch, its last result and whether the program starts with
            // Windows.
            return D("on", BootCare.On, "last", BootCare.Last, "autostart", AutoStart.IsEnabled);
        }

        // ----------------------------------------------------------------------
        // Comprar + telemetria de páginas
        // ----------------------------------------------------------------------

        Dictionary<string, object> BuyData()
        {
            // The license object is read once so every flag below comes from the same snapshot.
            LicenseInfo lic = _main.License;
            bool valid = lic != null && lic.Valid;
            bool trial = valid && lic.IsTrial;
            // Days left is -1 when the license is invalid or has no expiry, and otherwise never
            // below zero. The reply rounds up, so 2.1 days show as 3 and an expired license shows
            // 0; a valid license with no expiry is reported as lifetime.
            double days = valid && lic.Expires.HasValue ? Math.Max(0, (lic.Expires.Value - DateTime.UtcNow).TotalDays) : -1;
            return D(
                "valid", valid, "trial", trial, "lifetime", valid && !lic.Expires.HasValue,
                "daysLeft", days < 0 ? -1 : (int)Math.Ceiling(days),
                "site", HasBuyUrl, "whats", !string.IsNullOrWhiteSpace(SupportWhats),
                "id", MachineId.Current, "version", "3.3.2");
        }

        /// <summary>
        /// Last link of the chain: commands that none of the earlier links answered end here.
        /// </summary>
        private async Task<object> RunSensors(string cmd, Dictionary<string, object> a)
        {
            switch (cmd)
            {
                // Sensor reading runs on the thread pool, since it may wait on the hardware
                // source.
                case "sensors": return await Task.Run(delegate { return SensorsData(); });
                case "openHwinfo":
                                // Opens the download page of the external sensor tool and reports
                                // success at once, without waiting for the browser.
                                LicensePage.OpenUrl("https://www.hwinfo.com/download/");
                    return D("ok", true);
                default: return NotMine;
            }
        }

        /// <summary>
        /// Builds one sensor snapshot with the source name, whether the external reader is running,
        /// highlights for cpu, gpu, board, ram and disk, and every group with its readings. Value,
        /// minimum and maximum all pass through Round1, so the page always receives one decimal.
        /// </summary>
        static object SensorsData()
        {
            // The groups are read once before any highlight is asked for, and the same list feeds
            // the "groups" entry.
            var groups = HwSensors.Read();
            return D("src", HwSensors.Source, "running", ExternalSensors.Running,
                "hi", D(
                    "cpu",   HwSensors.Highlight("cpu",   false),
                    "gpu",   HwSensors.Highlight("gpu",   false),
                    "placa", HwSensors.Highlight("placa", false),
                    "ram",   HwSensors.Highlight("ram",   false),
                    "disco", HwSensors.Highlight("disco", false)),
                "groups", groups.Select(g => (object)D("cat", g.Cat, "name", g.Name,
                    "items", g.Items.Select(r => (object)D("l", r.Label, "u", r.Unit, "t", r.Type,
                        "v", Round1(r.Value), "mn", Round1(r.Min), "mx", Round1(r.Max))).ToList())).ToList());
        }

        /// <summary>
        /// An empty type whose single static instance, NotMine, is the reply returned for a command
        /// the chain does not handle.
        /// </summary>
        sealed class Unknown
        {
        }
    }
}
