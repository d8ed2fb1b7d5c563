/*
 * Serves the bridge commands for on/off switches, per-screen tweak lists and bulk apply, the
 * change history with undo, the weekly report, the search index, the before/after comparison, and
 * a plain-text backup of applied tweaks and preferences. Tweak state reads (SafeIsApplied,
 * ReadSwitch) go through Task.Run so the caller's thread is not held while they run, and applying
 * waits for the safety check first. Screens come from TweakPages, whose category strings CatItems
 * and CatName parse for Tweaks, ApplyRecommended and SearchIndex alike. HistoryUndo sends each
 * history kind back to ApplyOne, StartupManager or NetTools, and ImportLines reads the "ajuste="
 * and "pref." lines that BackupText writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cylelix.Core;

namespace Cylelix.UI.Web
{
    public partial class WebBridge
    {
        /// <summary>
        /// Unknown ids throw. "game" and "overlay" only set a flag and "clean" toggles auto-clean,
        /// while any other id applies or reverts each tweak in Group(SwitchTweaks(id)). The result
        /// is the state read back afterwards, which may differ from the one requested.
        /// </summary>
        private async Task<object> SetSwitch(string id, bool on)
        {
            var def = SwitchDefs.FirstOrDefault(d => d[0] == id) ?? throw new InvalidOperationException("Interruptor desconhecido.");
            if (id == "game") GameMode.AutoEnabled = on;
            else if (id == "overlay")
            {
                Overlay.Enabled = on;
                // The hint appears only the first time the overlay is turned on, because
                // "overlay.dica" is set to "1" before the dialog is posted. BeginInvoke does not
                // wait for the dialog to close.
                if (on && Settings.Get("overlay.dica", "") != "1")
                {
                    Settings.Set("overlay.dica", "1");
                    _main.BeginInvoke(new Action(() => Ui.Info("Overlay ligado", "Ele aparece sozinho no canto da tela quando um jogo está em tela cheia.\n\nAtalho: Ctrl+Shift+O mostra ou esconde a qualquer momento.\n\nDica: use o modo \"Tela cheia sem bordas\" (ou \"Janela sem bordas\") no jogo. No modo \"Tela cheia exclusiva\" (como o F11 do Minecraft) o Windows não deixa nenhuma janela aparecer por cima. Se o jogo não tiver essa opção, deixe-o em janela maximizada.")));
                }
            }
            else if (id == "clean")
            {
                await Ui.Work(on ? "Ligando a limpeza automática..." : "Desligando a limpeza automática...",
                    () => { if (on) AutoClean.Enable(null); else AutoClean.Disable(); });
            }
            else
            {
                // Only turning a switch on goes through the safety check, and a false result
                // cancels the whole command.
                if (on && !await Ui.EnsureSafetyAsync()) throw new OperationCanceledException();
                await Ui.Work((on ? "Ligando: " : "Desligando: ") + def[2],
                    () =>
                    {
                        // Each tweak has its own try/catch, so one failure is logged and the rest
                        // of the group still runs.
                        foreach (var t in Group(SwitchTweaks(id)))
                            try { if (on) t.Apply(); else t.Revert(); } catch (Exception ex) { Log.Error(t.Title, ex); }
                    });
            }
            // Releitura fora da thread de UI, senão o app inteiro congela alguns segundos depois de trocar qualquer interruptor.
            bool real = await Task.Run(() => ReadSwitch(id));
            // State can settle late, so a mismatch is read once more after 1.2 s. If it still
            // differs, it is only logged and the real value is returned.
            if (real != on)
            {
                await Task.Delay(1200);
                real = await Task.Run(() => ReadSwitch(id));
            }
            if (real != on) Log.Warn("Interruptor " + id + ": pedido " + on + ", leitura " + real);
            return D("on", real);
        }

        // ===== Tweaks de uma tela ===========================================
        private async Task<object> Tweaks(string page)
        {
            // tp.Item2 holds the page's category strings. A null or unknown page throws.
            if (page == null || !TweakPages.TryGetValue(page, out var tp)) throw new InvalidOperationException("Tela desconhecida.");
            // Lê fora da UI, cada IsApplied() abre vários cmd nossos em série (WMI, registro, sc.exe)
            // e travava o app todo alguns segundos sempre que trocava de tela.
            return await Task.Run(() => (object)tp.Item2.Select(cat => (object)new Dictionary<string, object>
            {
                ["cat"] = CatName(cat),
                ["items"] = CatItems(cat).Where(SafeAvail).Select(t => (object)new Dictionary<string, object>
                {
                    // Risk is sent both as its enum number and as display text. Categories whose
                    // items all fail SafeAvail are dropped by the final Where.
                    ["id"] = t.Id, ["title"] = t.Title, ["desc"] = t.Description, ["applied"] = t.SafeIsApplied(),
                    ["recommended"] = t.Recommended, ["risk"] = (int)t.Risk, ["riskText"] = Theme.RiskText(t.Risk), ["restart"] = t.NeedsRestart
                }).ToList()
            }).Where(g => ((List<object>)((Dictionary<string, object>)g)["items"]).Count > 0).ToList());
        }

        /// <summary>"Nome=id1,id2" vira os ajustes na ordem dada, mostrando o Nome da categoria (sem "=",
        /// o texto todo é a categoria do catálogo).</summary>
        private static IEnumerable<Tweak> CatItems(string cat)
        {
            // For "Rede=a,b" this returns tweak a, then tweak b, in that order, and ids missing
            // from the catalog are silently skipped. For plain "Rede" it returns
            // TweakCatalog.ByCategory("Rede").
            int cut = cat.IndexOf('=');
            if (cut < 0) return TweakCatalog.ByCategory(cat);
            return cat.Substring(cut + 1).Split(',')
                      .Select(id => TweakCatalog.All.FirstOrDefault(t => t.Id == id))
                      .Where(t => t != null);
        }
        private static string CatName(string cat)
        {
            // "Rede=a,b" gives "Rede", and a string without '=' is returned whole.
            int cut = cat.IndexOf('=');
            return cut < 0 ? cat : cat.Substring(0, cut);
        }

        /// <summary>
        /// Only applying an advanced tweak asks for confirmation and runs the safety check;
        /// reverting does neither. The result is the state read afterwards, not the requested one.
        /// </summary>
        private async Task<object> ApplyOne(string id, bool apply)
        {
            var t = TweakCatalog.All.FirstOrDefault(x => x.Id == id) ?? throw new InvalidOperationException("Ajuste não encontrado.");
            if (apply && t.Risk == Risk.Avancado && !Ui.Confirm("Ajuste avançado", t.Title + "\n\n" + t.Description + "\n\nEste ajuste é avançado. Aplicar mesmo assim?", "Aplicar", false)) throw new OperationCanceledException();
            if (apply && !await Ui.EnsureSafetyAsync()) throw new OperationCanceledException();
            await Ui.Work((apply ? "Aplicando: " : "Desfazendo: ") + t.Title,
                () => { if (apply) t.Apply(); else t.Revert(); });
            return D("applied", await Task.Run(() => t.SafeIsApplied()));
        }

        /// <summary>O que era o RecommendedBtn, mesma guarda anti "travava o programa e fechava":
        /// nunca dentro de invoke da UI (cada ajuste ainda abre vários cmd nossos em série).</summary>
        private async Task<object> ApplyRecommended(string page)
        {
            if (page == null || !TweakPages.TryGetValue(page, out var tp)) throw new InvalidOperationException("Tela desconhecida.");
            // Only recommended, available tweaks that are not yet applied are picked. When none
            // remain, the message returns before the safety check, so there is no prompt.
            var list = await Task.Run(() => tp.Item2.SelectMany(CatItems).Where(t => t.Recommended && SafeAvail(t) && !t.SafeIsApplied()).ToList());
            if (list.Count == 0) return Msg("Todos os recomendados já estão ativos.");
            if (!await Ui.EnsureSafetyAsync()) throw new OperationCanceledException();
            int ok = 0;
            foreach (var t in list)
            {
                // ok counts tweaks confirmed applied by a fresh read, not calls that merely did
                // not throw. For example, with 5 in the list, one throwing and one not sticking
                // gives 3.
                await Ui.Work("Aplicando: " + t.Title, () => { try { t.Apply(); } catch (Exception ex) { Log.Error(t.Title, ex); } });
                if (await Task.Run(() => t.SafeIsApplied())) ok++;
            }
            return Msg(string.Format("{0} ajuste(s) recomendados aplicados.", ok));
        }

        /// <summary>Cozinha do histórico e do relatório semanal.</summary>
        private async System.Threading.Tasks.Task<object> RunHistoryReportAndSearch(string cmd, Dictionary<string, object> a)
        {
            // Commands not handled here fall through to RunGamesCloudAndReferral.
            switch (cmd)
            {
                case "history": return await System.Threading.Tasks.Task.Run(HistoryData);
                case "historyUndo": return await HistoryUndo(Str(a, "kind"), Str(a, "ref"), Str(a, "title"));
                case "historyClear":
                    // Only the history list is cleared, and declining the confirmation cancels the
                    // command.
                    if (!Ui.Confirm("Limpar histórico", "Apaga só a lista de mudanças desta tela. Os ajustes continuam como estão e o \"Desfazer tudo\" continua funcionando.", "Limpar", false)) throw new OperationCanceledException();
                    History.Clear();
                    return HistoryData();

                case "report":
                    {
                        var d = await System.Threading.Tasks.Task.Run(() => WeeklyReport.Build());
                        var sessions = GameMode.History(30).Where(x => x.Start >= d.From).OrderBy(x => x.Start).ToList();
                        // This builds seven days ending at d.To.Date: i=0 is To minus 6 days and
                        // i=6 is To. Each day gets its pt-BR short weekday name without the
                        // trailing dot, plus the minutes of sessions that started that day,
                        // truncated to int; a session crossing midnight counts wholly on its start
                        // day.
                        var week = Enumerable.Range(0, 7).Select(i => d.To.Date.AddDays(i - 6)).Select(day => D("d", day.ToString("ddd", new System.Globalization.CultureInfo("pt-BR")).TrimEnd('.'), "min", (int)sessions.Where(x => x.Start.Date == day).Sum(x => (x.End - x.Start).TotalMinutes))).ToList();
                        return D("from", d.From.ToString("dd/MM"), "to", d.To.ToString("dd/MM"), "sessions", d.Sessions, "gameMin", d.GameMinutes, "topGame", d.TopGame, "bestFps", d.BestFps, "drops", d.Drops, "freed", d.FreedWeek, "junk", d.JunkNow, "diskFree", d.DiskFree, "diskTotal", d.DiskTotal,
                            "changes", d.Changes, "pending", d.Pending, "ram", d.RamLoad, "uptime", d.UptimeDays, "on", WeeklyReport.Enabled, "days", week,
                            "tips", d.Tips.Select(t => D("title", t[0], "text", t[1], "act", t[2])).ToList());
                    }
                case "reportSet": WeeklyReport.Enabled = Bool(a, "on"); return D("on", WeeklyReport.Enabled);
                case "searchIndex": return await System.Threading.Tasks.Task.Run(SearchIndex);
                default: return await RunGamesCloudAndReferral(cmd, a);
            }
        }

        private object HistoryData()
        {
            // At most 300 entries are read, and the week count and total below are taken only from
            // these.
            var all = History.Read(300);
            var seen = new HashSet<string>();
            var rows = new List<object>();
            foreach (var e in all)
            {
                // tweak-on and tweak-off (and startup-*) for the same ref share one key. Only the
                // first entry seen for an item can offer undo; later entries for that ref get
                // undo=false.
                var key = (e.Kind.StartsWith("tweak") ? "tweak" : e.Kind.StartsWith("startup") ? "startup" : e.Kind) + ":" + e.Ref;
                bool fresh = seen.Add(key);
                bool undo = false;
                if (fresh && UndoKinds.Contains(e.Kind))
                {
                    if (e.Kind == "tweak-on" || e.Kind == "tweak-off")
                    {
                        var t = TweakCatalog.All.FirstOrDefault(x => x.Id == e.Ref);
                        // Undo is offered only while the current state still matches what the
                        // entry did. A tweak-on entry is undoable if the tweak is still applied,
                        // and a tweak-off entry if it is still off.
                        if (t != null && SafeAvail(t)) { bool cur = t.SafeIsApplied(); undo = e.Kind == "tweak-on" ? cur : !cur; }
                    }
                    else if (e.Kind == "startup-off") undo = true;
                    else if (e.Kind == "dns") undo = e.Ref != "orig" && Backup.Keys.Any(k => k.StartsWith("dns4:", StringComparison.OrdinalIgnoreCase));
                }
                rows.Add(D("when", e.When.ToString("o"), "day", DayLabel(e.When), "time", e.When.ToString("HH:mm"), "kind", e.Kind, "ref", e.Ref, "title", e.Title, "detail", e.Detail, "undo", undo));
            }
            var week = DateTime.Now.AddDays(-7);
            return D("list", rows, "week", all.Count(e => e.When >= week), "freed", History.FreedSince(week), "total", all.Count);
        }

        private static string DayLabel(DateTime d)
        {
            // This compares calendar days, not elapsed hours. Today gives "Hoje" and yesterday
            // gives "Ontem"; dates within a week show weekday and date, and older ones show day
            // and month name. A future date gives a negative value and also shows "Hoje".
            double days = (DateTime.Today - d.Date).TotalDays;
            if (days < 1) return "Hoje";
            if (days < 2) return "Ontem";
            var pt = new System.Globalization.CultureInfo("pt-BR");
            var s = d.ToString(days < 7 ? "dddd, dd/MM" : "dd 'de' MMMM", pt);
            // pt-BR day and month names are lowercase, so the first letter is raised.
            return char.ToUpper(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// Undoing tweak-on reverts and undoing tweak-off reapplies, both through ApplyOne, so
        /// reapplying still gets its advanced-risk confirmation and safety check.
        /// </summary>
        private async System.Threading.Tasks.Task<object> HistoryUndo(string kind, string reference, string title)
        {
            switch (kind)
            {
                case "tweak-on": return await ApplyOne(reference, false);
                case "tweak-off": return await ApplyOne(reference, true);
                case "startup-off":
                    // A false result from the work call is taken to mean the program is no longer
                    // in startup, and the command throws.
                    if (!await Ui.Work("Religando na inicialização: " + title, () => StartupManager.EnableByRef(reference, title))) throw new InvalidOperationException("Esse programa não está mais na inicialização (foi desinstalado ou removido).");
                    return D("msg", title + " volta a abrir com o Windows.");
                case "dns":
                    await Ui.Work("Voltando ao DNS original...", () => NetTools.RestoreOriginalDns());
                    return D("msg", "DNS original restaurado.");
                default: throw new InvalidOperationException("Esta mudança não pode ser desfeita por aqui.");
            }
        }

        /// <summary>O que a caixa de busca procura: todo o catálogo, sem
        /// montar controles, único jeito de enxergar os ajustes que estão em telas que nunca foram abertas.</summary>
        private object SearchIndex()
        {
            var list = new List<object>();
            foreach (var page in TweakPages)
            {
                List<Tweak> items;
                try { items = page.Value.Item2.SelectMany(CatItems).Where(t => SafeAvail(t)).ToList(); } catch { continue; }
                foreach (var t in items)
                    list.Add(D("id", t.Id, "title", t.Title, "desc", FirstSentence(t.Description), "page", page.Key, "on", t.SafeIsApplied()));
            }
            return list;
        }

        /// <summary>
        /// Returns -1 when the dictionary or key is missing. A value that cannot be converted makes
        /// Convert.ToInt32 throw.
        /// </summary>
        private static int Int(Dictionary<string, object> a, string k) => a == null || !a.ContainsKey(k) ? -1 : Convert.ToInt32(a[k]);
        /// <summary>
        /// Only a real boolean true counts; "true" or 1 give false.
        /// </summary>
        private static bool Bool(Dictionary<string, object> a, string k) => a != null && a.ContainsKey(k) && a[k] is bool b && b;

        // ===== Antes e depois ===============================================
        private static object Compare()
        {
            // A null snapshot maps to null. Boot time goes from ms to seconds with one decimal
            // (23456 gives 23.5), and free disk goes from MB to bytes (times 1048576).
            object Snap(Snapshot s) => s == null ? null : (object)D("date", s.Date.ToString("dd/MM/yyyy HH:mm"), "boot", Math.Round(s.BootMs / 1000.0, 1), "ram", s.RamUsedMb,
                "procs", s.Processes, "services", s.Services, "startup", s.StartupApps, "free", s.FreeDiskMb * 1048576L);
            var snaps = Measurements.Load();
            // Only sessions with a recorded FPS average are used, grouped per game, with first and
            // last ordered by start time. At most six games are returned.
            var games = GameMode.History(200).Where(h => h.FpsAvg > 0).GroupBy(h => h.Game)
                .Select(g => { var x = g.OrderBy(h => h.Start).ToList(); return D("game", g.Key, "first", x.First().FpsAvg, "last", x.Last().FpsAvg, "n", x.Count); })
                .Where(o => (int)o["n"] >= 1).Take(6).ToList();
            // "after" is filled only when at least two snapshots exist, so with one snapshot it is
            // null.
            return D("before", Snap(snaps.FirstOrDefault()), "after", snaps.Count > 1 ? Snap(snaps.Last()) : null,
                "count", snaps.Count, "bootSince", SysInfo.LastBootMs().HasValue, "games", games);
        }

        // ===== Backup do que seu trabalho ligou =============================
        private static object ExportSettings()
        {
            var text = BackupText(out int n);
            var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "Cylelix");
            System.IO.Directory.CreateDirectory(dir);
            // The file name carries only the date, so a second export on the same day overwrites
            // the first.
            var file = System.IO.Path.Combine(dir, "backup-cylelix-" + DateTime.Now.ToString("yyyy-MM-dd") + ".cylelix");
            System.IO.File.WriteAllText(file, text, System.Text.Encoding.UTF8);
            // Failing to open Explorer is ignored, because the file is already written.
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + file + "\""); } catch { }
            Log.Info("Backup das configurações exportado: " + n + " ajustes");
            return D("msg", string.Format("Backup salvo em Documentos\\Cylelix ({0} ajustes ligados e suas preferências). Leve esse arquivo para o outro PC e use \"Restaurar backup\".", n));
        }

        /// <summary>
        /// Writes "#" header lines, then one "ajuste=&lt;id&gt;" per applied tweak (counted in n),
        /// then one "pref.&lt;key&gt;=&lt;value&gt;" per setting. Keys matching a PrivateKeys entry
        /// case-insensitively, and keys in LocalOnly, are left out.
        /// </summary>
        internal static string BackupText(out int n)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("# Backup do IxsaLio " + Brand.Version + " - " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
            sb.AppendLine("# Guarda os ajustes ligados e as suas preferências. Não guarda licença, senha nem dados da conta.");
            n = 0;
            foreach (var t in TweakCatalog.All)
            {
                // A tweak whose state read throws is counted as off and not exported.
                bool on; try { on = t.SafeIsApplied(); } catch { on = false; }
                if (on) { sb.AppendLine("ajuste=" + t.Id); n++; }
            }
            foreach (var kv in Settings.All())
            {
                if (PrivateKeys.Any(k => kv.Key.StartsWith(k, StringComparison.OrdinalIgnoreCase) || kv.Key.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                if (LocalOnly.Contains(kv.Key)) continue;
                sb.AppendLine("pref." + kv.Key + "=" + kv.Value);
            }
            return sb.ToString();
        }

        /// <summary>Exportar/Restaurar backups: outra tela faz `ImportSettings(file)` direto, para não passar
        /// uma lista de várias linhas pelo AppRun.</summary>
        private Task<object> ImportSettings(string file) => ImportLines(System.IO.File.ReadAllLines(file, System.Text.Encoding.UTF8), false);

        /// <summary>
        /// A header line is required. Ids go into a set, so duplicates collapse, and only tweaks
        /// not already applied are applied. With confirmed=false, the user is asked first; the
        /// safety check runs only when there is something to apply.
        /// </summary>
        private async System.Threading.Tasks.Task<object> ImportLines(string[] lines, bool confirmed)
        {
            if (!lines.Any(l => l.StartsWith("# Backup do " + Brand.AppName))) throw new InvalidOperationException("Este arquivo não é um backup do Cylelix.");
            var ids = lines.Where(l => l.StartsWith("ajuste=")).Select(l => l.Substring(7).Trim()).ToHashSet();
            var todo = await System.Threading.Tasks.Task.Run(() => TweakCatalog.All.Where(t => ids.Contains(t.Id) && !t.SafeIsApplied()).ToList());
            if (!confirmed && !Ui.Confirm("Restaurar backup", string.Format("Vai ligar {0} ajuste(s) que estavam ligados no outro PC e trazer suas preferências.\n\nO Cylelix cria um ponto de restauração antes, como sempre.", todo.Count), "Restaurar", false)) throw new OperationCanceledException();
            if (todo.Count > 0 && !await Ui.EnsureSafetyAsync()) throw new OperationCanceledException();
            int ok = 0;
            foreach (var t in todo)
            {
                await Ui.Work("Aplicando: " + t.Title, () => { try { t.Apply(); } catch (Exception ex) { Log.Error(t.Title, ex); } });
                if (await System.Threading.Tasks.Task.Run(() => t.SafeIsApplied())) ok++;
            }
            foreach (var l in lines.Where(l => l.StartsWith("pref.")))
            {
                int cut = l.IndexOf('=');
                // "pref.a=b" gives cut=6 and key "a". A cut below 6 means there is no '=' or the
                // key is empty ("pref.=x"). Because only the first '=' splits the line, a value
                // containing '=' is kept whole.
                if (cut < 6) continue;
                var key = l.Substring(5, cut - 5);
                // Private keys are filtered again on import, so a hand-edited file cannot write
                // them.
                if (PrivateKeys.Any(k => key.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                Settings.Set(key, l.Substring(cut + 1));
            }
            Log.Info("Backup restaurado: " + ok + " ajustes");
            // The reload flag is returned along with the message.
            return D("msg", string.Format("{0} ajuste(s) restaurados e preferências aplicadas. Alguns só valem depois de reiniciar o PC.", ok), "reload", true);
        }
    }
}
