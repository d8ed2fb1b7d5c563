/*
 * Turns the app's core state into page-ready objects for the web interface and runs a group of the
 * page's commands. Each builder reads from Cylelix.Core services, settings or the overlay and
 * returns nested values with short keys. Slow checks and scans run on Task.Run so the caller does
 * not block. RunOverlayGameCfgRamAndScore dispatches the overlay, game config, RAM, score and
 * ranking commands and hands any other command to RunBootBuyAndTelemetry. NodeData writes folder
 * nodes into _nodes, and GamerBoard keeps its latest cards in _gamer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;

namespace Cylelix.UI.Web
{
    /// <summary>Ponte entre a interface web (HTML/CSS dentro do app) e o motor real do Cylelix.</summary>
    public partial class WebBridge
    {
        /// <summary>Uma pasta e as suas subpastas maiores, guardadas por um número pequeno.</summary>
        private object NodeData(Cylelix.Core.FolderNode n)
        {
            // The id is the runtime identity hash, so the same FolderNode object gets the same
            // number on every call while it exists.
            int id = RuntimeHelpers.GetHashCode(n);
            // The node is stored under its id so the number sent to the page maps back to the
            // node; each listed child and the parent are stored the same way.
            _nodes[id] = n;
            // Os maiores primeiro, no máximo 40 por vez.
            var kids = n.Children.OrderByDescending(c => c.Size).Take(40)
                .Select(c => { var cid = RuntimeHelpers.GetHashCode(c); _nodes[cid] = c; return (object)D("id", cid, "name", c.Name, "size", c.Size, "files", c.Files, "kids", c.Children.Count); })
                .ToList();
            // A root folder reports parent 0 internally, but the payload sends null for it instead
            // of a number.
            int pid = n.Parent == null ? 0 : RuntimeHelpers.GetHashCode(n.Parent);
            if (n.Parent != null) _nodes[pid] = n.Parent;
            // A root has no parent, so its full path is used as its display name. For example, a
            // folder with 100 children sends only its 40 largest, each with the number of its own
            // children rather than their data.
            return D("id", id, "name", n.Parent == null ? n.Path : n.Name, "path", n.Path, "size", n.Size,
                "files", n.Files, "denied", n.Denied, "parent", n.Parent == null ? (object)null : pid, "kids", kids);
        }

        /// <summary>Os arquivos individuais maiores que apareceram (ex.: um vídeo de jogo).</summary>
        private List<object> BigFiles()
        {
            // With no disk analysis loaded, the method returns an empty list rather than failing.
            var all = _disk?.BigFiles ?? new List<Cylelix.Core.BigFile>();
            // The first 40 entries are taken in the order the analyzer keeps them; nothing is
            // sorted here.
            return all.Take(40).Select(f => (object)D("path", f.Path, "name", Path.GetFileName(f.Path),
                "size", f.Size, "date", f.Modified.ToString("dd/MM/yyyy"), "prot", Cylelix.Core.DiskAnalyzer.IsProtected(f.Path))).ToList();
        }

        /// <summary>Modo jogo: estado, histórico de sessões e alvos de ping.</summary>
        private object GameState()
        {
            // Current is null when no game session is running, and then "current" is sent as null.
            var cur = Cylelix.Core.GameMode.Current;
            var hist = Cylelix.Core.GameMode.History(8);
            // Each history entry reports at least 1 minute, so a 20-second session shows as 1
            // rather than 0.
            return D(
                "auto", Cylelix.Core.GameMode.AutoEnabled,
                "tray", TrayIcon.CloseToTray,
                "alerts", TrayIcon.Alerts,
                "focus", Cylelix.Core.GameMode.FocusEnabled,
                "report", Cylelix.Core.WeeklyReport.Enabled,
                "sampling", Overlay.Sampling,
                "remind", Cylelix.Core.Settings.Get("aviso.reiniciar", "1") == "1",
                "driverAlert", Cylelix.Core.Settings.Get("aviso.driver", "1") == "1",
                "diskAlert", Cylelix.Core.Settings.Get("aviso.disco", "1") == "1",
                "updAlert", Cylelix.Core.Settings.Get("aviso.programas", "1") == "1",
                "quiet", Cylelix.Core.GameMode.Current != null && Cylelix.Core.GameMode.Current.Quiet,
                "start", _main.Tray?.AutoStartOn ?? false,
                "current", cur == null ? null : D("game", cur.Game, "since", (int)(DateTime.Now - cur.Start).TotalSeconds, "lowered", cur.Lowered),
                "builtIn", Cylelix.Core.GameMode.BuiltIn.Select(g => g.Name).Distinct().ToList(),
                "custom", Cylelix.Core.GameMode.CustomGames.Select(g => D("name", g.Name, "exe", g.Exe)).ToList(),
                "history", hist.Select(h => D("game", h.Game, "when", h.Start.ToString("dd/MM HH:mm"), "min", (int)Math.Max(1, (h.End - h.Start).TotalMinutes),
                    "ram", h.RamFreedMb, "fps", h.FpsAvg, "low", h.FpsLow, "max", h.FpsMax, "drops", h.Drops, "cause", h.Cause ?? "")).ToList(),
                "targets", Cylelix.Core.PingTest.Targets.Select((t, i) => D("i", i, "name", t.Name, "games", t.Games)).ToList()
            );
        }

        /// <summary>
        /// Maps a check status to the page's style name; any status other than Bad, Warn or Info
        /// becomes "ok".
        /// </summary>
        private static string St(Cylelix.Core.CheckStatus s) { return s == Cylelix.Core.CheckStatus.Bad ? "bad" : s == Cylelix.Core.CheckStatus.Warn ? "warn" : s == Cylelix.Core.CheckStatus.Info ? "info" : "ok"; }

        /// <summary>Painel gamer: a verificação roda em segundo plano.</summary>
        private async Task<object> GamerBoard()
        {
            // The full gamer check runs off the calling thread, and the call resumes here when it
            // finishes.
            var cards = await Task.Run(() => Cylelix.Core.GamerCheck.RunAll(null));
            // The latest cards are kept in _gamer, and the counts below are taken from that same
            // list.
            _gamer = cards;
            // Cards are ordered by severity: Bad 0, Warn 1, Info 2, anything else 3, so problems
            // come first. A fix button text is sent only for Bad or Warn cards that have a Fix.
            var list = cards.OrderBy(r => r.Status == Cylelix.Core.CheckStatus.Bad ? 0 : r.Status == Cylelix.Core.CheckStatus.Warn ? 1 : r.Status == Cylelix.Core.CheckStatus.Info ? 2 : 3)
                .Select(r => (object)D("key", r.Id, "title", r.Title, "sub", r.Summary, "detail", r.Detail,
                    "status", St(r.Status), "icon", Ic(r.Glyph),
                    "fix", (r.Fix != null && (r.Status == Cylelix.Core.CheckStatus.Bad || r.Status == Cylelix.Core.CheckStatus.Warn)) ? r.FixText : null,
                    "link", r.LinkText, "url", r.Url, "help", r.Help, "helpTitle", r.HelpTitle))
                .ToList();
            // Info cards count as passing, so a card that is only informative does not lower the
            // ok count.
            int ok = _gamer.Count(r => r.Status == Cylelix.Core.CheckStatus.Ok || r.Status == Cylelix.Core.CheckStatus.Info);
            // Only the "hz" and "gpu" checks count as fixable, and only when they have a Fix and
            // are Bad or Warn.
            int fix = _gamer.Count(r => r.Fix != null && (r.Id == "hz" || r.Id == "gpu") && (r.Status == Cylelix.Core.CheckStatus.Bad || r.Status == Cylelix.Core.CheckStatus.Warn));
            return D("ok", ok, "total", _gamer.Count, "fixable", fix, "cards", list);
        }

        /// <summary>PC seguro: a verificação roda em segundo plano.</summary>
        private async Task<object> SecurityBoard()
        {
            var data = await Task.Run(() => Cylelix.Core.PcSecurity.RunAll());
            // Same severity ordering as the gamer board, with Unknown in the slot Info takes
            // there; Unknown is shown as "info" with the badge "Sem informação".
            var list = data.OrderBy(x => x.State == Cylelix.Core.SecState.Bad ? 0 : x.State == Cylelix.Core.SecState.Warn ? 1 : x.State == Cylelix.Core.SecState.Unknown ? 2 : 3)
                .Select(c => (object)D("key", c.Id, "title", c.Title, "sub", c.Detail, "detail", c.Fix,
                    "icon", SecurityIcon(c.Id),
                    "status", c.State == Cylelix.Core.SecState.Ok ? "ok" : c.State == Cylelix.Core.SecState.Warn ? "warn" : c.State == Cylelix.Core.SecState.Bad ? "bad" : "info",
                    "badge", c.State == Cylelix.Core.SecState.Ok ? "Protegido" : c.State == Cylelix.Core.SecState.Warn ? "Atenção" : c.State == Cylelix.Core.SecState.Bad ? "Desprotegido" : "Sem informação",
                    "link", string.IsNullOrEmpty(c.OpenTarget) ? null : c.OpenLabel, "url", c.OpenTarget))
                .ToList();
            // Here only Ok counts as passing, unlike the gamer board, where Info also counts.
            int ok = data.Count(x => x.State == Cylelix.Core.SecState.Ok);
            // The security board never offers automatic fixes, so "fixable" is always 0.
            return D("ok", ok, "total", data.Count, "fixable", 0, "cards", list);
        }

        /// <summary>Salva o backup na conta e devolve quando foi salvo.</summary>
        internal static string CloudSave()
        {
            int count;
            // The item count from BackupText is not used; only the backup text is saved.
            Cylelix.Core.Account.SaveBackup(BackupText(out count));
            // The returned value is the human-readable timestamp shown to the user.
            var when = DateTime.Now.ToString("dd/MM/yyyy 'às' HH:mm");
            Cylelix.Core.Settings.Set("nuvem.ultimo", when);
            // A second, sortable yyyy-MM-dd copy of the date is stored next to the display text.
            Cylelix.Core.Settings.Set("nuvem.data", DateTime.Now.ToString("yyyy-MM-dd"));
            Cylelix.Core.Log.Info("Backup salvo na conta");
            return when;
        }

        /// <summary>
        /// Builds the games page: FPS tests grouped by game, the last 30 sessions, per-game
        /// profiles, exclusive fullscreen info and DNS choices.
        /// </summary>
        private object GamesData()
        {
            var list = Cylelix.Core.FpsTest.All();
            var groups = list.GroupBy(t => t.Game).Select(g =>
            {
                // Tests are sorted oldest first, so ts[0] is the earliest and Last() the newest.
                var ts = g.OrderBy(t => t.When).ToList();
                // The baseline is the first test labelled "antes", or the oldest test if none has
                // that label.
                var before = ts.FirstOrDefault(t => t.Label == "antes") ?? ts[0];
                var after = ts.Last();
                // Gain is the percent change of the newest average over the baseline. For example,
                // a baseline of 60 and a newest of 75 gives (75-60)*100/60 = 25. It is 0 when
                // there is one test, when the baseline average is 0, or when the newest test is
                // the baseline.
                int gain = ts.Count > 1 && before.Avg > 0 && !ReferenceEquals(before, after)
                    ? (int)Math.Round((after.Avg - before.Avg) * 100.0 / before.Avg) : 0;
                // "last" is null when the newest test is the baseline, and "all" lists the tests
                // newest first.
                return D("game", g.Key, "n", ts.Count, "gain", gain, "first", FpsTestData(before),
                    "last", ReferenceEquals(before, after) ? null : FpsTestData(after),
                    "all", ts.AsEnumerable().Reverse().Select(FpsTestData).ToList());
            }).ToList();
            var sessions = Cylelix.Core.GameMode.History(30);
            // Minutes are truncated and not clamped here, so a 40-second session shows 0, unlike
            // GameState's history.
            var sess = sessions.Select(s => (object)D("id", Cylelix.Core.SessionLog.Id(s.Start), "game", s.Game, "exe", s.Exe, "when", DayLabel(s.Start) + " · " + s.Start.ToString("HH:mm"),
                "min", (int)(s.End - s.Start).TotalMinutes, "fps", s.FpsAvg, "low", s.FpsLow, "drops", s.Drops, "cause", s.Cause,
                "cpuMax", s.CpuTMax, "gpuMax", s.GpuTMax, "cpuAvg", s.CpuTAvg, "gpuAvg", s.GpuTAvg,
                "warn", Cylelix.Core.SessionLog.HeatWarning(s.CpuTMax, s.GpuTMax),
                "thief", Cylelix.Core.GameWatch.Describe(s.Thief, s.Drops), "ping", s.PingAvg)).ToList();
            // Config por jogo: no histórico + as salvas, sem repetir o mesmo executável.
            var known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The map ignores case on executable names, and the first name seen wins: history
            // first, then saved custom games, then the running game.
            foreach (var s in sessions) if (!string.IsNullOrEmpty(s.Exe) && !known.ContainsKey(s.Exe)) known[s.Exe] = s.Game;
            foreach (var g in Cylelix.Core.GameMode.CustomGames) if (!known.ContainsKey(g.Exe)) known[g.Exe] = g.Name;
            var cur = Cylelix.Core.GameMode.Current;
            if (cur != null && !string.IsNullOrEmpty(cur.Exe) && !known.ContainsKey(cur.Exe)) known[cur.Exe] = cur.Game;
            var profiles = known.Select(kv =>
            {
                // Profiles are looked up by executable, so two games with the same exe name share
                // one profile.
                var p = Cylelix.Core.GameProfiles.For(kv.Key);
                return D("exe", kv.Key, "game", kv.Value, "custom", p.Custom, "p", p.Power, "b", p.Background,
                    "r", p.Ram, "q", p.Quiet, "d", p.Dns);
            }).ToList();
            // DNS option 0 is always labelled "Não trocar", whatever that provider's own name is.
            return D("tests", groups, "armed", Cylelix.Core.FpsTest.Armed, "active", Cylelix.Core.FpsTest.Active,
                "left", Cylelix.Core.FpsTest.SecondsLeft, "playing", cur != null ? cur.Game : null,
                "sampling", Overlay.Sampling, "sessions", sess, "profiles", profiles, "exclusive", ExclusiveInfo(),
                "dns", Cylelix.Core.NetTools.Providers.Select((p, i) => D("i", i, "name", i == 0 ? "Não trocar" : p.Name)).ToList());
        }

        /// <summary>
        /// The "o" format gives a sortable round-trip timestamp, and "date" is the display form.
        /// </summary>
        private static object FpsTestData(Cylelix.Core.FpsTestResult t)
        {
            return D("avg", t.Avg, "low", t.Low, "max", t.Max, "label", t.Label,
                "when", t.When.ToString("o"), "date", t.When.ToString("dd/MM/yyyy HH:mm"));
        }

        private static object ImpactFor(Cylelix.Core.StartupItem it, Dictionary<string, Cylelix.Core.StartupImpact.Entry> map)
        {
            // The startup item's executable path is normalised so it matches the keys of the
            // impact map.
            var key = Cylelix.Core.StartupImpact.Norm(Cylelix.Core.StartupManager.ExePath(it));
            Cylelix.Core.StartupImpact.Entry entry;
            // Returns null when the path can't be normalised or has no measured impact.
            if (key == null || !map.TryGetValue(key, out entry)) return null;
            return D("level", entry.Level, "cpu", entry.CpuMs, "io", entry.IoBytes);
        }

        /// <summary>
        /// Runs one page command and returns the data the page redraws from. Anything not matched
        /// here falls through to RunBootBuyAndTelemetry.
        /// </summary>
        private async Task<object> RunOverlayGameCfgRamAndScore(string cmd, Dictionary<string, object> a)
        {
            switch (cmd)
            {
                case "overlayGet":
                    return OverlayData();
                case "overlaySet":
                    // Only the keys present in the request change the overlay; a null items value
                    // is stored as an empty string.
                    if (a.ContainsKey("items")) Overlay.Items = Str(a, "items") ?? "";
                    if (a.ContainsKey("size")) Overlay.Size = Str(a, "size");
                    if (a.ContainsKey("opac")) Overlay.Opacity = Int(a, "opac");
                    return OverlayData();
                case "overlayMove":
                    Overlay.Move(Bool(a, "on"));
                    return OverlayData();
                case "gameCfg":
                    return await Task.Run(() => CfgData());
                case "gameCfgApply":
                {
                    // The message from Apply is added to a fresh scan, so the page gets both the
                    // result and the updated game list.
                    var msg = await Ui.Work("Aplicando a configuração recomendada...", () => Cylelix.Core.GameConfigs.Apply(Str(a, "id")));
                    // The cast relies on CfgData returning a Dictionary<string, object>, so a
                    // "msg" key can be added to it.
                    var data = (Dictionary<string, object>)CfgData(); data["msg"] = msg; return data;
                }
                case "gameCfgUndo":
                {
                    var msg = await Ui.Work("Voltando a configuração de antes...", () => Cylelix.Core.GameConfigs.Undo(Str(a, "id")));
                    var data = (Dictionary<string, object>)CfgData(); data["msg"] = msg; return data;
                }
                case "exclusiveDismiss":
                    // Clearing the stored list makes ExclusiveInfo return null from then on.
                    Cylelix.Core.Settings.Set("exclusivo.jogos", "");
                    return D("ok", true);
                case "ramHogs":
                    return await Task.Run(() => RamData());
                case "ramClose":
                {
                    var nameR = Str(a, "name");
                    // A blocked name throws, and the page receives the message.
                    if (!CanClose(nameR)) throw new InvalidOperationException("Esse processo é do Windows ou de um jogo e não pode ser fechado por aqui.");
                    var prettyR = Cylelix.Core.ProcSnapshot.Pretty(nameR);
                    // When the confirmation call returns false, an OperationCanceledException ends
                    // the command without closing anything.
                    if (!Ui.Confirm("Fechar " + prettyR, "Fechar todas as janelas de " + prettyR + "? O que não estiver salvo nele pode ser perdido.", "Fechar", false)) throw new OperationCanceledException();
                    var beforeR = Cylelix.Core.SysInfo.Memory().AvailMb;
                    int killed = await Task.Run(() => CloseAll(nameR));
                    // The wait before the second memory reading lets the reading come after the
                    // processes have closed.
                    await Task.Delay(800);
                    // The freed amount is clamped at zero. For example, 4000 MB available before
                    // and 3950 after reports 0, not -50.
                    long freedR = Math.Max(0, (long)Cylelix.Core.SysInfo.Memory().AvailMb - (long)beforeR);
                    var msgR = killed == 0 ? prettyR + " não pôde ser fechado (talvez precise fechar pelo próprio programa)."
                        : string.Format("{0} fechado. {1} MB de RAM liberados.", prettyR, freedR);
                    var data = (Dictionary<string, object>)RamData(); data["msg"] = msgR; return data;
                }
                case "scoreGet":
                    return ScoreData(null);
                case "scoreRun":
                {
                    // The score is submitted only when the ranking is on and the account is
                    // enabled and logged in. A failed submit does not fail the command; its
                    // message goes to the page instead of "ok".
                    var r = await Ui.Work("Medindo o seu PC (uns 10 segundos)...", () => Cylelix.Core.CylelixScore.Run(null));
                    string foi = null;
                    if (RankingOn && Cylelix.Core.Account.Enabled && Cylelix.Core.Account.LoggedIn)
                    {
                        try { await Task.Run(() => SubmitScore(r)); foi = "ok"; }
                        catch (Exception e) { foi = e.Message; }
                    }
                    return ScoreData(foi);
                }
                case "rankingSet":
                {
                    bool on = Bool(a, "on");
                    // Joining the ranking needs a logged-in account; leaving it does not.
                    if (on && (!Cylelix.Core.Account.Enabled || !Cylelix.Core.Account.LoggedIn)) throw new InvalidOperationException("Entre na sua conta Cylelix para participar do ranking.");
                    // A failure while leaving the ranking reaches the page and the setting below stays
                    // as it was, since the score is still on the server's ranking.
                    if (!on && Cylelix.Core.Account.Enabled && Cylelix.Core.Account.LoggedIn)
                        await Task.Run(() => Cylelix.Core.Account.LeaveRanking());
                    Cylelix.Core.Settings.Set("ranking.on", on ? "1" : "0");
                    string foi = null;
                    var s = Cylelix.Core.CylelixScore.Last;
                    // On joining, the last measured score, if one exists, is sent right away, with
                    // any error reported in the same way as scoreRun.
                    if (on && s != null)
                    {
                        try { await Task.Run(() => SubmitScore(s)); foi = "ok"; }
                        catch (Exception e) { foi = e.Message; }
                    }
                    return ScoreData(foi);
                }
                case "ranking":
                {
                    if (!Cylelix.Core.Account.Enabled || !Cylelix.Core.Account.LoggedIn) return D("logged", false);
                    var j = await Task.Run(() => Cylelix.Core.Account.Ranking());
                    // The ranking arrives as JSON text, is parsed into a dictionary and is marked
                    // logged before it is returned.
                    var dr = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(j);
                    dr["logged"] = true;
                    return dr;
                }
                default:
                    return await RunBootBuyAndTelemetry(cmd, a);
            }
        }

        private object OverlayData()
        {
            // Probe runs before Source and Running are read, so they reflect a fresh check.
            Cylelix.Core.ExternalSensors.Probe();
            // If the GPU names can't be read, the name stays empty and "nvidia" becomes false.
            string gpu = ""; try { gpu = Cylelix.Core.SysInfo.GpuNames(); } catch { }
            return D("items", Overlay.Items, "size", Overlay.Size, "opac", Overlay.Opacity, "moving", Overlay.Moving,
                "on", Overlay.Enabled, "cpuNative", Cylelix.Core.Sensors.CpuNative,
                "extSource", Cylelix.Core.ExternalSensors.Source, "extRunning", Cylelix.Core.ExternalSensors.Running,
                "nvidia", gpu.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>Fullscreen exclusivo: os jogos guardados; null quando não há nenhum.</summary>
        private static object ExclusiveInfo()
        {
            // The setting holds game names separated by '|'; empty pieces are dropped, so "a||b"
            // yields two games.
            var games = (Cylelix.Core.Settings.Get("exclusivo.jogos", null) ?? "").Split('|').Where(x => x.Length > 0).ToList();
            if (games.Count == 0) return null;
            string gpu = ""; try { gpu = Cylelix.Core.SysInfo.GpuNames(); } catch { }
            // "minecraft" is true when any stored name starts with "Minecraft (Java)".
            return D("games", games, "nvidia", gpu.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0,
                "minecraft", games.Any(g => g.StartsWith("Minecraft (Java)")));
        }

        private static object CfgData()
        {
            // The hardware tier is read once and sent both raw and as display text.
            var tier = Cylelix.Core.GameConfigs.Tier();
            var games = Cylelix.Core.GameConfigs.Scan();
            return D("tier", tier, "tierText", Cylelix.Core.GameConfigs.TierText(tier),
                "games", games.Select(c => D("id", c.Id, "game", c.Game, "where", c.Where, "running", c.Running, "backup", c.BackupAt,
                    "changes", c.Changes.Select(x => D("label", x.Label, "cur", x.Cur, "rec", x.Rec, "impact", x.Impact, "why", x.Why)).ToList())).ToList());
        }

        /// <summary>O que pode ser fechado: nunca o Windows nem quem fala com o Cylelix.</summary>
        // Any negative GPU score is sent as -1.
        static string SubmitScore(Cylelix.Core.ScoreResult r)
        {
            // The sub-scores go as one comma-separated string in the order single, multi, RAM,
            // disk, GPU, optimisation.
            return Cylelix.Core.Account.SubmitScore(r.Total, r.CpuName, r.GpuName,
                string.Join(",", r.Single, r.Multi, r.Ram, r.Disk, r.Gpu >= 0 ? r.Gpu : -1, r.Opt));
        }

        /// <summary>
        /// Decides whether the RAM page may offer to close processes with this name; ramClose
        /// checks it again before acting.
        /// </summary>
        private static bool CanClose(string name)
        {
            // An empty or null name can never be closed.
            if (string.IsNullOrEmpty(name)) return false;
            // Names in NeverCloseRam and anything starting with "cylelix" are never closed.
            if (NeverCloseRam.Contains(name) || name.StartsWith("cylelix", StringComparison.OrdinalIgnoreCase)) return false;
            // Known games and the executable of the running game session are protected, compared
            // without case.
            if (Cylelix.Core.GameMode.IsKnownGame(name) || (Cylelix.Core.GameMode.Current != null && string.Equals(Cylelix.Core.GameMode.Current.Exe, name, StringComparison.OrdinalIgnoreCase))) return false;
            return true;
        }

        private static object RamData()
        {
            var mem = Cylelix.Core.SysInfo.Memory();
            // RAM use is taken from a single process snapshot, grouped by process name.
            var byName = Cylelix.Core.ProcSnapshot.RamByName(Cylelix.Core.ProcSnapshot.Take());
            // "Memory Compression" is removed before the top 8 are taken, so it never uses one of
            // the 8 places.
            var list = byName.Where(g => !g.Item1.Equals("Memory Compression", StringComparison.OrdinalIgnoreCase)).Take(8).ToList();
            // Each entry carries its byte total, process count and whether CanClose allows closing
            // it.
            return D("load", mem.LoadPercent, "totalMb", (long)mem.TotalMb, "availMb", (long)mem.AvailMb,
                "list", list.Select(g => D("name", g.Item1, "pretty", Cylelix.Core.ProcSnapshot.Pretty(g.Item1), "bytes", g.Item2, "n", g.Item3, "close", CanClose(g.Item1))).ToList());
        }
    }
}
