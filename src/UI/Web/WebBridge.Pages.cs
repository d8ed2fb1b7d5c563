/*
 * Serves the page commands sent by the web interface: RunPages maps each command name to a handler
 * and returns a value for the caller to send back, mostly dictionaries built by D or lists of
 * them. The startup and app lists are cached in _startup and _apps, and startupSet and appsRemove
 * take an index into whatever the most recent startupList or appsScan stored. Slow work goes
 * through Ui.Work or Task.Run, and a declined confirmation or cancelled dialog throws
 * OperationCanceledException. Commands not matched here are passed on to RunCheckupAndToolPages.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Cylelix.Core;

namespace Cylelix.UI.Web
{
    public partial class WebBridge
    {
        // ---------- close app ----------

        static object CloseApp(string name)
        {
            // Blank names, names in NeverClose and names GameMode recognizes as games are refused
            // before any process is looked up.
            if (string.IsNullOrWhiteSpace(name) || NeverClose.Contains(name) || GameMode.IsKnownGame(name))
                throw new InvalidOperationException("Este programa é do Windows (ou é um jogo) e não deve ser fechado por aqui.");
            // Only processes in the same session as this app are asked to close, so other users'
            // programs are left alone.
            int me = Process.GetCurrentProcess().SessionId;
            int sent = 0;
            var procs = Process.GetProcessesByName(name);
            try
            {
                foreach (var p in procs)
            { try { if (p.SessionId != me) continue; if (p.MainWindowHandle != IntPtr.Zero && p.CloseMainWindow()) sent++; } catch { } }
            // If no process had a window, the user gets a message pointing to the tray icon or
            // Task Manager instead of an error.
            if (sent == 0) return D("msg", name + " não tem janela para fechar. Feche pelo ícone dele perto do relógio ou pelo Gerenciador de Tarefas.");
            // Gives the programs time to close or show their own confirmation before checking
            // again.
            Thread.Sleep(2500);
            // Queries the processes again, so a program that is still showing a window counts
            // whether it is waiting for confirmation or refused to close.
            bool still = Process.GetProcessesByName(name).Any(p => { try { return p.SessionId == me && p.MainWindowHandle != IntPtr.Zero; } catch { return false; } });
            Log.Info("Fechar programa: " + name + (still ? " (pediu confirmação ou continuou aberto)" : " fechado"));
            return D("msg", still ? name + " pediu para confirmar ou continuou aberto. Confira a janela dele." : name + " fechado.");
            }
            finally { foreach (var p in procs) p.Dispose(); }
        }

        // ---------- internet quality ----------

        static object NetQuality()
        {
            // Holds the round-trip times of successful replies in arrival order, which the jitter
            // calculation needs.
            var times = new List<long>();
            // Runs 50 pings, each with a 1000 ms timeout and followed by an 80 ms pause, so the
            // test lasts between about 4 and 54 seconds.
            int total = 50, lost = 0, sent = 0;
            bool backup = false;
            using (var ping = new Ping())
                for (int i = 0; i < total; i++)
                {
                    // If none of the first five pings got a reply, the rest use the backup
                    // address. The counters are reset so that loss covers only the remaining 45
                    // pings.
                    if (i == 5 && times.Count == 0) { backup = true; lost = 0; sent = 0; }
                    string target = Online.Probe(backup ? "8.8.8.8" : "1.1.1.1");
                    sent++;
                    // A status other than Success and a thrown exception both count as lost.
                    try { var r = ping.Send(target, 1000); if (r.Status == IPStatus.Success) times.Add(r.RoundtripTime); else lost++; }
                    catch { lost++; }
                    Thread.Sleep(80);
                }
            // With no replies at all there is nothing to average, so the result is ok false with
            // advice to check the connection.
            if (times.Count == 0) return D("ok", false, "msg", "Sem resposta da internet. Confira o cabo ou o Wi-Fi.");
            double avg = times.Average();
            double jitter = 0;
            // Jitter is the mean absolute difference between consecutive replies. For example,
            // times 20, 24 and 21 give (4 + 3) / 2 = 3.5 ms. A single reply gives 0.
            for (int i = 1; i < times.Count; i++) jitter += Math.Abs(times[i] - times[i - 1]);
            jitter = times.Count > 1 ? jitter / (times.Count - 1) : 0;
            // Loss is a percentage of the pings sent after any reset. For example, 1 lost out of
            // 45 gives about 2.2%, which is already enough for bad.
            double loss = lost * 100.0 / Math.Max(1, sent);
            // bad if loss is at least 2%, jitter at least 15 ms or the average at least 90 ms.
            // Otherwise warn if there was any loss, jitter of at least 6 ms or an average of at
            // least 45 ms. For example, an average of 30 ms, jitter of 7 ms and no loss gives
            // warn.
            string grade = loss >= 2 || jitter >= 15 || avg >= 90 ? "bad" : loss > 0 || jitter >= 6 || avg >= 45 ? "warn" : "ok";
            string verdict = grade == "ok" ? "Ótima para jogar online." :
                grade == "warn" ? "Boa, mas com oscilações. Prefira cabo ao Wi-Fi se puder." :
                "Instável para jogo: dá lag e teleporte. Teste no cabo, feche downloads e reinicie o roteador.";
            Log.Info(string.Format("Teste de conexão: {0:0} ms, variação {1:0.0} ms, perda {2:0}%", avg, jitter, loss));
            // The average is rounded to whole ms, and jitter and loss to one decimal. min and max
            // are raw reply times.
            return D("ok", true, "avg", Math.Round(avg), "jitter", Math.Round(jitter, 1), "loss", Math.Round(loss, 1), "max", times.Max(), "min", times.Min(), "grade", grade, "verdict", verdict);
        }

        // ---------- save report image ----------

        static object SaveImage(string data)
        {
            // Expects a data URL and decodes everything after the base64 marker. Null input or a
            // missing marker is rejected with an error.
            int p = data == null ? -1 : data.IndexOf("base64,", StringComparison.Ordinal);
            if (p < 0) throw new InvalidOperationException("Imagem inválida.");
            // 7 is the length of the marker, so decoding starts right after it. Invalid base64
            // makes Convert throw.
            var bytes = Convert.FromBase64String(data.Substring(p + 7));
            // The images go to a Cylelix folder under the user's Pictures folder. CreateDirectory
            // does nothing if the folder already exists.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Cylelix");
            Directory.CreateDirectory(dir);
            // The file name carries the local time down to the second.
            string path = Path.Combine(dir, "meu-pc-cylelix-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + ".png");
            File.WriteAllBytes(path, bytes);
            // Opens Explorer with the new file selected. A failure here is ignored because the
            // image is already saved.
            try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
            return D("msg", "Imagem salva em Imagens\\Cylelix.", "path", path);
        }

        /// <summary>
        /// Builds a dictionary from alternating key and value arguments. Keys must be strings or
        /// the cast throws, a trailing key with no value is dropped, and a repeated key keeps its
        /// last value. For example, D("a", 1, "b") gives only a = 1.
        /// </summary>
        static Dictionary<string, object> D(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        async Task<object> RunPages(string cmd, Dictionary<string, object> a)
        {
            switch (cmd)
            {
                case "cleanList":
                    {
                        // If reading the setting fails, automatic cleaning is reported as off.
                        bool auto = await Task.Run(() => { try { return AutoClean.IsEnabled; } catch { return false; } });
                        return D("items", Cleaner.Targets.Select(t => D("id", t.Id, "name", t.Name, "desc", t.Description, "def", t.DefaultChecked, "group", t.Group)).ToList(),
                                 "auto", auto, "last", AutoClean.LastRun, "installed", Installer.IsInstalled);
                    }
                case "cleanAnalyze":
                    {
                        // The id argument must match a cleaner target, otherwise the command fails
                        // with a not-found message.
                        var t = Cleaner.Targets.FirstOrDefault(x => x.Id == Str(a, "id")) ?? throw new InvalidOperationException("Item não encontrado.");
                        long n = await Task.Run(() => Cleaner.CalculateSize(t));
                        // Only the first process reported as blocking the target is returned, or
                        // null when there is none.
                        var bl = await Task.Run(() => Cleaner.ProcessBlockers(t));
                        return D("size", n, "blocker", bl.FirstOrDefault());
                    }
                case "cleanOne":
                    {
                        var t = Cleaner.Targets.FirstOrDefault(x => x.Id == Str(a, "id")) ?? throw new InvalidOperationException("Item não encontrado.");
                        // Passes a one-element set so that only this target is cleaned.
                        var r = await Ui.Work("Limpando: " + t.Name, () => Cleaner.Clean(new HashSet<string> { t.Id }));
                        // A failure to record the freed bytes does not fail a clean that already
                        // finished.
                        try { Stats.AddFreed(r.BytesFreed); } catch { }
                        return D("freed", r.BytesFreed, "files", r.FilesDeleted, "skipped", r.FilesSkipped, "note", r.Note);
                    }
                case "cleanAuto":
                    {
                        bool on = Bool(a, "on");
                        await Ui.Work(on ? "Ativando a limpeza automática..." : "Desativando a limpeza automática...", () =>
                        { if (on) AutoClean.Enable(); else AutoClean.Disable(); });
                        // Reads the setting again after the change, so the reply shows the actual
                        // state rather than the requested one.
                        return D("on", await Task.Run(() => AutoClean.IsEnabled));
                    }
                case "deepClean":
                    {
                        // Declining the confirmation throws OperationCanceledException, so DISM
                        // never starts.
                        if (!Ui.Confirm("Limpeza profunda do Windows", "Remove versões antigas de componentes que o Windows Update deixa para trás.\n\nPode levar de 5 a 20 minutos. Não desligue o PC durante o processo.", "Executar", false)) throw new OperationCanceledException();
                        long before = SysInfo.SystemDrive.AvailableFreeSpace;
                        var r = await Ui.Work("Limpeza profunda em andamento (pode demorar)...", () => Shell.Run(Shell.Exe("dism.exe"), "/Online /Cleanup-Image /StartComponentCleanup", null, 3600000, null));
                        long after = SysInfo.SystemDrive.AvailableFreeSpace;
                        // gained is the change in free space on the system drive, floored at 0.
                        // Any other disk activity during the run also affects it.
                        return D("ok", r.Ok, "gained", Math.Max(0L, after - before), "code", r.ExitCode);
                    }

                case "startupList":
                    {
                        // Stores the list, so the i sent with each entry is its position in
                        // _startup, which is the index startupSet expects.
                        _startup = await Ui.Work("Lendo programas da inicialização...", () => StartupManager.List());
                        var imp = await Task.Run(() => StartupImpact.Load());
                        return _startup.Select((it, i) => (object)D("i", i, "name", it.DisplayName, "pub", it.Publisher, "loc", it.Location, "cmd", it.Command, "on", it.Enabled, "imp", ImpactFor(it, imp))).ToList();
                    }
                case "startupSet":
                    {
                        int i = Int(a, "i");
                        // The index is checked against the cached list, which may be out of date
                        // if startup entries changed since the last listing.
                        if (i < 0 || i >= _startup.Count) throw new InvalidOperationException("Programa não encontrado. Atualize a lista.");
                        var it = _startup[i];
                        await Task.Run(() => StartupManager.SetEnabled(it, Bool(a, "on")));
                        // Reports the item's Enabled value as it stands after SetEnabled, not the
                        // value that was requested.
                        return D("on", it.Enabled);
                    }

                case "appsScan":
                    {
                        _apps = await Ui.Work("Procurando apps instalados...", () => AppxManager.Scan());
                        // When an app has no note, the package name is shown instead.
                        return _apps.Select((x, i) => (object)D("i", i, "name", x.Name, "note", x.Note ?? x.Package, "sug", x.Suggested, "inst", x.Installed)).ToList();
                    }
                case "appsRemove":
                    {
                        int i = Int(a, "i");
                        if (i < 0 || i >= _apps.Count) throw new InvalidOperationException("App não encontrado. Procure de novo.");
                        var app = _apps[i];
                        bool ok = await Ui.Work("Removendo: " + app.Name, () => AppxManager.Remove(app));
                        // Updates the cached entry, so the list shows the app as removed without a
                        // new scan.
                        if (ok) app.Installed = false;
                        return D("ok", ok);
                    }

                case "netQuality":
                    return await Task.Run(() => NetQuality());
                case "compare":
                    return await Task.Run(() => Compare());
                case "measure":
                    {
                        var s = await Ui.Work("Medindo o PC...", () => Measurements.Take());
                        // Saves the new snapshot before Compare runs, so the comparison includes
                        // it. Unlike the compare command, this Compare call runs on the calling
                        // thread.
                        Measurements.Save(s);
                    }
                    return Compare();
                case "exportSettings":
                    return await Task.Run(() => ExportSettings());
                case "importSettings":
                    {
                        string path = null;
                        using (var dlg = new OpenFileDialog { Title = "Escolha o backup do Cylelix", Filter = "Backup do Cylelix|*.cylelix|Todos os arquivos|*.*" })
                            if (dlg.ShowDialog(_main) == DialogResult.OK) path = dlg.FileName;
                        // Closing the file dialog without choosing a file cancels the command.
                        if (path == null) throw new OperationCanceledException();
                        return await ImportSettings(path);
                    }
                case "impact":
                    {
                        string since = Settings.Get("stats.desde", "");
                        // The start date for the stats is set to today on the first call and kept
                        // in settings after that.
                        if (since == "") { since = DateTime.Now.ToString("yyyy-MM-dd"); Settings.Set("stats.desde", since); }
                        DateTime.TryParse(since, out var sinceDt);
                        // days is the number of elapsed days rounded up, with a minimum of 1. For
                        // example, 4.5 days since the start date gives 5.
                        return D("freed", Stats.TotalFreed, "gameMin", GameMode.TotalGameMinutes, "sessions", GameMode.TotalSessions, "days", Math.Max(1, (int)Math.Ceiling((DateTime.Now - sinceDt).TotalDays)), "since", sinceDt.ToString("dd/MM/yyyy"));
                    }
                case "closeApp":
                    return await Task.Run(() => CloseApp(Str(a, "name")));
                case "saveImage":
                    return SaveImage(Str(a, "data"));
                case "dnsState":
                    return await DnsState(false);
                case "dnsTest":
                    return await DnsState(true);
                case "dnsSet":
                    {
                        int i = Int(a, "i");
                        // i indexes NetTools.Providers and must be in range.
                        if (i < 0 || i >= NetTools.Providers.Count) throw new InvalidOperationException("DNS desconhecido.");
                        var p = NetTools.Providers[i];
                        // The automatic provider passes null servers. Any other provider passes
                        // its first two IPv4 addresses.
                        await Ui.Work("Alterando DNS...", () => NetTools.SetDns(null, p.IsAuto ? null : new[] { p.V4[0], p.V4[1] }));
                        // Returns the refreshed state without running the speed test again.
                        return await DnsState(false);
                    }
                case "flushDns":
                    await Ui.Work("Limpando cache DNS...", () => NetTools.FlushDns());
                    return D("msg", "Cache DNS limpo.");
                case "resetNet":
                    await Ui.Work("Redefinindo a rede...", () => NetTools.ResetNetwork(null));
                    return D("msg", "Rede redefinida. Reinicie o PC para concluir.");

                case "license":
                    {
                        var li = _main.License;
                        // Without a license the reply shows invalid, a dash as customer and a
                        // lifetime expiry. An expiry that is present is converted to local time.
                        return D("valid", li != null && li.Valid, "customer", li?.Customer ?? "—", "tech", li != null && li.Technician,
                            "expires", li == null || !li.Expires.HasValue ? "Vitalícia" : li.Expires.Value.ToLocalTime().ToString("dd/MM/yyyy"),
                            "version", "3.3.2", "id", MachineId.Current, "updates", Online.Configured);
                    }
                case "copyId":
                    // Clipboard errors are ignored.
                    try { Clipboard.SetText(MachineId.Current); } catch { }
                    return D("msg", "ID do PC copiado.");
                case "whatsapp":
                    // Opens a support chat with the machine ID URL-escaped into the prefilled
                    // text.
                    Cylelix.UI.Pages.LicensePage.OpenUrl("https://wa.me/" + SupportWhats + "?text=" + Uri.EscapeDataString("Olá! Preciso de ajuda com o IxsaLio. Meu ID: " + MachineId.Current));
                    return null;
                case "checkUpdates":
                    await _main.CheckForUpdates(true);
                    return null;
                case "account":
                    return D("name", Account.DisplayName(_main.License), "avatar", Account.CachedAvatar,
                        "logged", Account.Enabled && Account.LoggedIn, "online", Account.Enabled, "customer", _main.License?.Customer ?? "—");
                case "saveName":
                    {
                        // The name is trimmed, must have at least 2 characters and is cut to 40.
                        string nm = (Str(a, "name") ?? "").Trim();
                        if (nm.Length < 2) throw new InvalidOperationException("Digite pelo menos 2 letras.");
                        if (nm.Length > 40) nm = nm.Substring(0, 40);
                        return await SaveProfile(nm, null, false, "Nome salvo.");
                    }
                case "pickPhoto":
                    {
                        string file = null;
                        using (var dlg = new OpenFileDialog { Title = "Escolha sua foto", Filter = "Imagens|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp" })
                            if (dlg.ShowDialog(_main) == DialogResult.OK) file = dlg.FileName;
                        if (file == null) throw new OperationCanceledException();
                        // The chosen file goes through Account.MakeAvatar, and its result is saved
                        // as the avatar.
                        string jpg = await Task.Run(() => Account.MakeAvatar(file));
                        return await SaveProfile(null, jpg, false, "Foto atualizada.");
                    }
                case "removePhoto":
                    return await SaveProfile(null, null, true, "Foto removida.");
                case "changePassword":
                    // Only an OK result returns a message. Any other result leaves the using block
                    // and cancels the command.
                    using (var dlg = new PasswordForm())
                        if (dlg.ShowDialog(_main) == DialogResult.OK) return D("msg", "Senha alterada.");
                    throw new OperationCanceledException();
                case "logout":
                    Account.Logout();
                    // BeginInvoke queues the screen change on the UI thread, so the command
                    // returns at once.
                    _main.BeginInvoke(new Action(() => _main.ShowLicenseScreen()));
                    return null;
                case "wipeLocal":
                    {
                        int n = 0;
                        // Deletes each listed file in the data folder that exists, skipping any
                        // file that fails. The log file is emptied rather than deleted.
                        foreach (string f in new[] { "conta.avatar", "conta.nome", "modojogo.csv", "medicoes.dat", "liberado.dat", "ultima-limpeza.txt", "historico.csv", "fpsteste.csv", "impacto.txt" })
                        { try { string p = Path.Combine(Brand.DataDir, f); if (File.Exists(p)) { File.Delete(p); n++; } } catch { } }
                        try { File.WriteAllText(Log.FilePath, ""); n++; } catch { }
                        SessionLog.Clear();
                        Log.Info("Dados pessoais deste PC apagados pelo usuário.");
                        // The account profile is cleared with remove set to true, and errors from
                        // this call are ignored.
                        try { await Task.Run(() => Account.SaveProfile(null, null, true)); } catch { }
                        string me = Account.DisplayName(_main.License);
                        // first is the display name up to its first space.
                        return D("msg", "Seus dados deste PC foram apagados.", "name", me, "first", me.Split(' ')[0], "avatar", null);
                    }
                case "help":
                    return Cylelix.UI.Pages.HelpPage.Faq.Select(f => (object)D("q", f.Item1, "a", f.Item2)).ToList();
                case "tour":
                    // Exceptions thrown by the tour are swallowed inside the queued action.
                    _main.BeginInvoke(new Action(() => { try { _main.RunTour(); } catch { } }));
                    return null;
                case "legal":
                    _main.BeginInvoke(new Action(() => _main.ShowLegalPopup()));
                    return null;
                default:
                    // Command names not matched above are passed to the checkup and tool handlers.
                    return await RunCheckupAndToolPages(cmd, a);
            }
        }

        /// <summary>
        /// If Account.SaveProfile throws, its message is added to a warning that replaces the
        /// success text. The reply still carries the current display name and cached avatar.
        /// </summary>
        async Task<object> SaveProfile(string name, string avatar, bool remove, string ok)
        {
            string warn = null;
            try { await Task.Run(() => Account.SaveProfile(name, avatar, remove)); }
            catch (Exception ex) { warn = "Salvo neste PC. Não deu para enviar à conta agora: " + ex.Message; }
            string nm = Account.DisplayName(_main.License);
            return D("msg", warn ?? ok, "name", nm, "first", nm.Split(' ')[0], "avatar", Account.CachedAvatar);
        }

        /// <summary>
        /// With test true, the current server and each fixed provider are measured first. With test
        /// false, the measurements from the last test are reported.
        /// </summary>
        async Task<object> DnsState(bool test)
        {
            if (test)
            {
                await Ui.Work("Testando a velocidade dos servidores DNS...", () =>
                {
                    string cur = NetTools.CurrentDnsServer();
                    // When no current DNS server is found, its time is null.
                    _dnsCurrentMs = cur == null ? (double?)null : NetTools.MeasureDns(cur);
                    // Only fixed providers are measured, each using its first IPv4 address.
                    foreach (var p in NetTools.Providers.Where(x => !x.IsAuto))
                        p.LastMs = NetTools.MeasureDns(p.V4[0]);
                });
                // The flag stays set on the instance, so later calls without a test still report
                // that a test was done.
                _dnsTested = true;
            }
            // If the current provider cannot be determined, a dash is shown.
            string current = await Task.Run(() => { try { return NetTools.CurrentProviderName(); } catch { return "—"; } });
            // The best provider is the fixed provider with the lowest measured time. OrderBy is
            // stable, so a tie goes to the one earlier in the list.
            var best = NetTools.Providers.Where(x => !x.IsAuto && x.LastMs.HasValue).OrderBy(x => x.LastMs).FirstOrDefault();
            return D("current", current, "currentMs", _dnsCurrentMs, "tested", _dnsTested,
                "best", best == null ? null : NetTools.Providers.IndexOf(best).ToString(),
                "list", NetTools.Providers.Select((p, i) => (object)D("i", i, "name", p.Name, "auto", p.IsAuto, "addr", p.IsAuto ? "do provedor" : p.V4[0], "ms", p.LastMs)).ToList());
        }

        /// <summary>
        /// Looks up the glyph in IconMap first and then in IconMap2. A null glyph, or one found in
        /// neither map, gives info.
        /// </summary>
        static string Ic(string glyph)
        {
            if (glyph != null && IconMap.TryGetValue(glyph, out var v)) return v;
            if (glyph != null && IconMap2.TryGetValue(glyph, out var v2)) return v2;
            return "info";
        }
    }
}
