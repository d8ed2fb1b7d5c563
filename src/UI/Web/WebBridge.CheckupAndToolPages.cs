/*
 * Turns string commands from the web page, each with an argument dictionary, into actions on the
 * PC and returns dictionaries or lists for the page, or null when there is nothing to send back.
 * Several commands share state kept on the bridge between calls: "programs" fills _progs and
 * "updates" fills _upd, and "uninstall" and "upgrade" index into those lists, so a list must be
 * loaded before its index is used. "diskScan" sets _disk, _nodes and the progress fields that
 * "diskProgress", "diskNode", "diskOpen" and "diskDelete" read. "runTool", "undoAll" and
 * "restorePoint" write to a capped shared text log through ToolLog. The static helpers at the end
 * map a GPU name to a vendor key and that key to a tool path, tool name or web page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cylelix.Core;
using Cylelix.UI.Pages;

namespace Cylelix.UI.Web
{
    public partial class WebBridge
    {
        /// <summary>
        /// Handles this group of page commands. Any command not matched here falls through to
        /// RunHistoryReportAndSearch, and a null return means there is no payload.
        /// </summary>
        async Task<object> RunCheckupAndToolPages(string cmd, Dictionary<string, object> a)
        {
            // Every case either returns or throws, so control leaves the switch only when no case
            // matched.
            switch (cmd)
            {
                case "board":
                    // Any id other than "security", including a missing one, gets the gamer board.
                    return Str(a, "id") == "security" ? await SecurityBoard() : await GamerBoard();

                case "gamerFix":
                    // The check is found by its Title. If two checks share a title, the first one
                    // is used.
                    var item = _gamer.FirstOrDefault(r => r.Title == Str(a, "title"))
                               ?? throw new InvalidOperationException("Item não encontrado. Verifique de novo.");
                    if (item.Fix == null) throw new InvalidOperationException("Este item não tem correção automática.");
                    // The string that the item's Fix returns is passed back to the page unchanged
                    // as the message.
                    string msg = await Ui.Work("Corrigindo: " + item.Title + "...", () => item.Fix());
                    return D("msg", msg);

                case "gamerFixAll":
                    // Only the checks with id "hz" or "gpu" that have a Fix and are Bad or Warn
                    // are fixed in bulk. Any other fixable check has to go through gamerFix one
                    // item at a time.
                    List<CheckResult> todo = _gamer.Where(r => r.Fix != null
                        && (r.Id == "hz" || r.Id == "gpu")
                        && (r.Status == CheckStatus.Bad || r.Status == CheckStatus.Warn)).ToList();
                    if (todo.Count == 0) return D("msg", "Nada para corrigir automaticamente.");
                    // Safety is confirmed only once there is something to fix. If the user
                    // declines, the whole command is cancelled before any fix runs.
                    if (!await Ui.EnsureSafetyAsync()) throw new OperationCanceledException();
                    int done = 0;
                    foreach (var r in todo)
                    {
                        // Each fix runs in its own try, so one failure is logged and the loop goes
                        // on; done counts only the fixes that succeeded. For example, with two
                        // items where one throws, the result is "1 item(ns) corrigido(s).".
                        try { await Ui.Work("Corrigindo: " + r.Title + "...", () => r.Fix()); done++; }
                        catch (Exception ex) { Log.Warn(r.Title + ": " + ex.Message); }
                    }
                    return D("msg", done + " item(ns) corrigido(s).");

                case "reboot":
                    // The "/r /t 10" arguments ask shutdown.exe to restart after 10 seconds, which
                    // matches the message returned to the page.
                    Shell.Run(Shell.Exe("shutdown.exe"), "/r /t 10 /c \"IxsaLio: reiniciando\"", null, 10000);
                    return D("msg", "O PC vai reiniciar em 10 segundos.");

                case "openUrl":
                    string url = Str(a, "url") ?? "";
                    if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                        || url.StartsWith("ms-settings:", StringComparison.OrdinalIgnoreCase)
                        || url.StartsWith("windowsdefender:", StringComparison.OrdinalIgnoreCase)
                        || url.StartsWith("ms-windows-store:", StringComparison.OrdinalIgnoreCase)
                        || url.EndsWith(".msc", StringComparison.OrdinalIgnoreCase)
                        || url.EndsWith(".cpl", StringComparison.OrdinalIgnoreCase)
                        || url == "taskmgr.exe")
                        LicensePage.OpenUrl(url);
                    return null;

                case "health":
                    // Each probe runs on a worker thread and falls back to an empty list, or to
                    // null for the battery, on any exception. That way one failing source still
                    // lets the other sections show.
                    var disks = await Task.Run(() => { try { return Health.Disks(); } catch { return new List<DiskHealth>(); } });
                    var bat = await Task.Run(() => { try { return Health.Battery(); } catch { return null; } });
                    var heavy = await Task.Run(() => { try { return Health.HeavyProcesses(8); } catch { return new List<HeavyProcess>(); } });
                    // A machine with no battery reading sends "battery": null. CPU use is rounded
                    // to one decimal place.
                    return D("disks", disks.Select(d => D("name", d.Name, "type", d.Type, "status", d.Status,
                                "size", d.Size, "temp", d.Temperature, "wear", d.Wear)).ToList(),
                        "battery", bat == null ? null : D("pct", bat.Percent, "full", bat.Full, "design", bat.Design, "cycles", bat.Cycles),
                        "heavy", heavy.Select(h => D("name", h.Name, "ram", h.RamMb, "cpu", Math.Round(h.Cpu, 1))).ToList());

                case "batteryReport":
                    await Task.Run(() => Health.OpenBatteryReport());
                    return null;

                case "programs":
                    // _progs is replaced on every call. The "i" sent with each row is that row's
                    // position in this list, and "uninstall" uses it.
                    _progs = await Ui.Work("Lendo programas instalados...", () => Health.InstalledPrograms());
                    // Multiplying by 1024L makes the product a long. For example, 3,000,000 KB
                    // becomes 3,072,000,000, which would not fit in an int.
                    return _progs.Select((p, i) => D("i", i, "name", p.Name, "pub", p.Publisher, "ver", p.Version,
                        "date", p.InstallDate, "size", p.SizeKb * 1024L)).ToList();

                case "uninstall":
                    {
                        int i = Int(a, "i");
                        // The index is checked against the list from the latest "programs" call.
                        if (i < 0 || i >= _progs.Count) throw new InvalidOperationException("Programa não encontrado. Atualize a lista.");
                        var p = _progs[i];
                        await Ui.Work("Desinstalando " + p.Name + " (siga a janela do programa)...", () => Health.Uninstall(p));
                        // After the uninstaller returns, the program is looked up again, and
                        // "removed" is true only if it is gone. If the user closes the uninstaller
                        // window, the result is "removed": false.
                        bool still = await Task.Run(() => Health.StillInstalled(p));
                        return D("removed", !still);
                    }

                case "profiles":
                    // "active" marks the one profile whose Id equals Profiles.ActiveId.
                    return Profiles.All.Select(p => D("id", p.Id, "name", p.Name, "tag", p.Tagline, "desc", p.Description,
                            "icon", Ic(p.Glyph), "hl", p.Highlights.ToList(), "active", Profiles.ActiveId == p.Id)).ToList();

                case "profilePlan":
                    Profile pf = Profiles.All.FirstOrDefault(x => x.Id == Str(a, "id"))
                        ?? throw new InvalidOperationException("Perfil não encontrado.");
                    // Plan returns a pair. Item1 becomes the "on" title list and Item2 the "off"
                    // list.
                    var plan = await Ui.Work("Conferindo o que muda...", () => Profiles.Plan(pf));
                    // When neither list has entries, nothing would change, so the profile is
                    // marked active here without running it.
                    if (plan.Item1.Count == 0 && plan.Item2.Count == 0) Profiles.ActiveId = pf.Id;
                    return D("on", plan.Item1.Select(tw => tw.Title).ToList(), "off", plan.Item2.Select(tw => tw.Title).ToList());

                case "profileRun":
                    Profile profile = Profiles.All.FirstOrDefault(x => x.Id == Str(a, "id"))
                        ?? throw new InvalidOperationException("Perfil não encontrado.");
                    if (!await Ui.EnsureSafetyAsync()) throw new OperationCanceledException();
                    // The count returned by Profiles.Run is sent back as n.
                    int n = await Ui.Work("Ativando " + profile.Name + "...", () => Profiles.Run(profile, null));
                    return D("n", n);

                case "game":
                    return GameState();

                case "gameSet":
                    // The key k picks one setting. An unknown key changes nothing, but the current
                    // state is still returned.
                    string gk = Str(a, "k"); bool got = Bool(a, "on");
                    if (gk == "auto") GameMode.AutoEnabled = got;
                    else if (gk == "tray") TrayIcon.CloseToTray = got;
                    else if (gk == "alerts") TrayIcon.Alerts = got;
                    else if (gk == "focus") GameMode.FocusEnabled = got;
                    else if (gk == "report") WeeklyReport.Enabled = got;
                    else if (gk == "sampling") Overlay.Sampling = got;
                    else if (gk == "remind") Settings.Set("aviso.reiniciar", got ? "1" : "0");
                    else if (gk == "driverAlert") Settings.Set("aviso.driver", got ? "1" : "0");
                    else if (gk == "diskAlert") Settings.Set("aviso.disco", got ? "1" : "0");
                    else if (gk == "updAlert") Settings.Set("aviso.programas", got ? "1" : "0");
                    else if (gk == "start") { var tr = _main.Tray; if (tr != null) await tr.SetAutoStart(got); }
                    return GameState();

                case "gameAdd":
                    string chosen = null;
                    // The dialog is owned by the main form, so it shows in front of the app
                    // window.
                    using (var dlg = new OpenFileDialog { Title = "Escolha o .exe do jogo", Filter = "Jogos (*.exe)|*.exe" })
                        if (dlg.ShowDialog(_main) == DialogResult.OK) chosen = dlg.FileName;
                    // If the dialog is closed without choosing a file, the command is cancelled
                    // instead of adding nothing.
                    if (chosen == null) throw new OperationCanceledException();
                    GameMode.AddCustom(chosen);
                    return GameState();

                case "gameRemove":
                    GameMode.RemoveCustom(Str(a, "exe"));
                    return GameState();

                case "ping":
                    return null;

                case "pingOne":
                    int pi = Int(a, "i");
                    // The index selects an entry in PingTest.Targets and must fall inside that
                    // list.
                    if (pi < 0 || pi >= PingTest.Targets.Count) throw new InvalidOperationException("Servidor desconhecido.");
                    var pr = await Task.Run(() => PingTest.Run(PingTest.Targets[pi]));
                    // Loss is rounded to a whole percent.
                    return D("avg", pr.Avg, "jitter", pr.Jitter, "loss", Math.Round(pr.LossPct),
                             "q", pr.Quality, "prev", pr.Previous, "intercepted", pr.Intercepted);

                case "gpus":
                    // If reading the GPU names fails, an empty string is used. "mine" is null
                    // whenever GpuData.Match finds no entry.
                    string mine = await Task.Run<string>(() => { try { return SysInfo.GpuNames(); } catch { return ""; } });
                    var gpu = GpuData.Match(mine);
                    return D("mine", gpu == null ? null : gpu.Name,
                        "list", GpuData.All.Select(g => D("name", g.Name, "short", g.Short, "brand", g.Brand, "score", g.Score)).ToList());

                case "drives":
                    var drv = new List<object>();
                    try
                    {
                        foreach (var d in DriveInfo.GetDrives())
                        {
                            // Only fixed drives that are ready are listed. A drive whose
                            // properties throw is skipped, and the outer catch returns whatever
                            // drives were collected before a failure.
                            try { if (d.DriveType != DriveType.Fixed || !d.IsReady) continue; } catch { continue; }
                            drv.Add(D("root", d.RootDirectory.FullName, "label", d.VolumeLabel, "total", d.TotalSize, "free", d.AvailableFreeSpace));
                        }
                    }
                    catch { }
                    return drv;

                case "diskScan":
                    string root = Str(a, "root");
                    // The root "?" means the user picks the folder in a dialog; cancelling that
                    // dialog cancels the command.
                    if (root == "?")
                        using (var fb = new FolderBrowserDialog { Description = "Escolha a pasta para analisar", ShowNewFolderButton = false })
                        {
                            if (fb.ShowDialog(_main) != DialogResult.OK) throw new OperationCanceledException();
                            root = fb.SelectedPath;
                        }
                    if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                        throw new InvalidOperationException("Pasta não encontrada.");
                    // Any scan still running is cancelled first. cts is kept in a local, so the
                    // check after the scan looks at this scan's token even if a newer scan
                    // replaces _diskCancel.
                    _diskCancel?.Cancel();
                    var cts = _diskCancel = new System.Threading.CancellationTokenSource();
                    // The scan callback overwrites these fields from the worker thread while
                    // "diskProgress" reads them.
                    _diskProgress = root; _diskBytes = 0;
                    var result = await Task.Run(() => DiskAnalyzer.Scan(root,
                        (pth, size) => { _diskProgress = pth; _diskBytes = size; },
                        cts.Token));
                    // A scan cancelled by "diskCancel" or by a newer scan is discarded, and the
                    // previous _disk is kept.
                    if (cts.IsCancellationRequested) throw new OperationCanceledException();
                    _disk = result;
                    // _nodes is emptied before NodeData runs on the new root, so entries from the
                    // previous result are dropped.
                    _nodes.Clear();
                    return D("took", Math.Round(result.Took.TotalSeconds), "files", result.Files,
                        "node", NodeData(result.Root), "big", BigFiles());

                case "diskProgress":
                    return D("path", _diskProgress, "bytes", _diskBytes);

                case "diskCancel":
                    _diskCancel?.Cancel();
                    return null;

                case "diskNode":
                    // The id must be in _nodes, which is cleared at the start of each new scan.
                    if (!_nodes.TryGetValue(Int(a, "id"), out var cur)) throw new InvalidOperationException("Analise de novo.");
                    return NodeData(cur);

                case "diskOpen":
                    string op = Str(a, "path");
                    // Only paths that start with the last scan's root, compared without regard to
                    // case, are shown in Explorer.
                    if (_disk == null || op == null || !op.StartsWith(_disk.Root.Path, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Caminho desconhecido.");
                    DiskAnalyzer.ShowInExplorer(op);
                    return null;

                case "diskDelete":
                    {
                        string p = Str(a, "path");
                        // Only files in the last scan's BigFiles list can be deleted, matched by
                        // exact, case-sensitive path.
                        var f = _disk?.BigFiles.FirstOrDefault(x => x.Path == p) ?? throw new InvalidOperationException("Arquivo não encontrado.");
                        if (DiskAnalyzer.IsProtected(f.Path)) throw new InvalidOperationException("Este arquivo é do Windows ou de um programa e fica protegido.");
                        bool ok = await Task.Run(() => DiskAnalyzer.ToRecycleBin(f.Path));
                        // The entry is removed from the list only when moving it to the Recycle
                        // Bin worked, so a failed file stays listed.
                        if (ok) _disk.BigFiles.Remove(f);
                        return D("ok", ok);
                    }

                case "drivers":
                    // If reading the GPUs fails, Wmi.Guard falls back to an empty list, so the
                    // page then shows no GPUs.
                    var gpus = await Task.Run(() => Wmi.Guard(() => GamerCheck.ReadGpus(), new List<GamerCheck.GpuInfo>(), 8000, "placa de vídeo"));
                    return gpus.Select(g =>
                    {
                        string v = Vendor(g.Name);
                        // Months are the days since the driver date divided by 30.4, with the
                        // fraction dropped. For example, 400 days gives 13 ("bad"), 160 days gives
                        // 5 ("warn") and 100 days gives 3 ("ok"). A missing date gives null and
                        // "info".
                        int? months = g.DriverDate.HasValue ? (int)((DateTime.Now - g.DriverDate.Value).TotalDays / 30.4) : (int?)null;
                        string tool = ToolPath(v);
                        return D("name", g.Name, "vendor", v,
                            "ver", g.DriverVersion, "nver", NvidiaVersion(v, g.DriverVersion),
                            "date", g.DriverDate.HasValue ? g.DriverDate.Value.ToString("dd/MM/yyyy") : null,
                            "months", months, "dedicated", g.Dedicated,
                            "status", months == null ? "info" : months >= 12 ? "bad" : months >= 5 ? "warn" : "ok",
                            "tool", tool != null, "toolName", ToolName(v));
                    }).ToList();

                case "driverTool":
                    string gv = Str(a, "vendor");
                    string toolPath = ToolPath(gv);
                    // The vendor's tool is started if it is found on disk. If it is not found, or
                    // starting it throws, the vendor's download page opens instead and "opened" is
                    // false.
                    if (toolPath != null)
                    {
                        try { Process.Start(new ProcessStartInfo(toolPath) { UseShellExecute = true }); return D("opened", true); }
                        catch (Exception ex) { Log.Warn("Ferramenta de driver: " + ex.Message); }
                    }
                    LicensePage.OpenUrl(ToolUrl(gv));
                    return D("opened", false);

                case "driverPage":
                    LicensePage.OpenUrl(ManualUrl(Str(a, "vendor")));
                    return null;

                case "windowsDrivers":
                    LicensePage.OpenUrl("ms-settings:windowsupdate-optionalupdates");
                    return null;

                case "updates":
                    // When AppUpdater is not available, the page gets a "missing" flag and a
                    // Microsoft Store link instead of a list.
                    if (!AppUpdater.Available) return D("missing", true, "store", "ms-windows-store://pdp/?productid=9NBLGGH4NNS1");
                    // _upd is replaced on every call, and each "i" is a position in it that
                    // "upgrade" uses.
                    _upd = await Ui.Work("Procurando programas desatualizados...", () => AppUpdater.List());
                    return D("list", _upd.Select((u, i) => D("i", i, "name", u.Name, "ver", u.Version,
                        "new", u.Available)).ToList());

                case "upgrade":
                    {
                        int i = Int(a, "i");
                        // The index is checked against the list from the latest "updates" call.
                        if (i < 0 || i >= _upd.Count) throw new InvalidOperationException("Programa não encontrado. Procure de novo.");
                        var u = _upd[i];
                        bool ok = await Ui.Work("Atualizando " + u.Name + "...", () => AppUpdater.Upgrade(u, null));
                        return D("ok", ok);
                    }

                case "tools":
                    return D("installed", Installer.IsInstalled, "runningInstalled", Installer.RunningInstalled,
                        "dir", Installer.InstallDir, "backups", Backup.Count, "busy", _toolBusy, "log", _toolLog.ToString());

                case "restorePoint":
                    {
                        string err = null;
                        bool okRp = await Ui.Work("Criando ponto de restauração (pode levar até 1 minuto)...",
                            () => RestorePoint.Create("IxsaLio", out err));
                        ToolLog(okRp ? "Ponto de restauração criado." : "Falhou: " + err);
                        if (!okRp) throw new InvalidOperationException(err ?? "Não foi possível criar o ponto de restauração.");
                        return D("msg", "Ponto de restauração criado.");
                    }

                case "openRestore":
                    RestorePoint.OpenSystemRestore();
                    return null;

                case "undoAll":
                    // A Backup count of zero means there is nothing to undo, so the page gets the
                    // "none" flag.
                    if (Backup.Count == 0) return D("msg", "O Cylelix ainda não alterou nada neste PC.", "none", true);
                    ToolLog("> Desfazendo todas as otimizações...");
                    // ToolLog is passed as a callback, so Undo.All writes its progress lines into
                    // the shared tool log.
                    int restored = await Ui.Work("Desfazendo alterações...", () => Undo.All(ToolLog));
                    ToolLog("Concluído: " + restored + " itens restaurados.");
                    return D("msg", restored + " itens restaurados. Reinicie o PC para concluir.");

                case "runTool":
                    string t = Str(a, "tool");
                    // _toolBusy allows only one tool at a time, and it is checked before the tool
                    // name.
                    if (_toolBusy) throw new InvalidOperationException("Já existe uma ferramenta rodando.");
                    // Only "sfc" and "dism" are accepted. Any other name throws before _toolBusy
                    // is set, so the flag stays false.
                    string exe = t == "sfc" ? "sfc.exe" : t == "dism" ? "dism.exe"
                        : throw new InvalidOperationException("Ferramenta desconhecida.");
                    string targs = t == "sfc" ? "/scannow" : "/Online /Cleanup-Image /RestoreHealth";
                    _toolBusy = true;
                    try
                    {
                        ToolLog("> " + exe + " " + targs);
                        var res = await Ui.Work("Executando " + exe + " (pode demorar, não feche o app)...",
                            () => Shell.Run(Shell.Exe(exe), targs, ToolLog, 2 * 60 * 60 * 1000, t == "sfc" ? System.Text.Encoding.Unicode : null));
                        ToolLog(res.Ok ? "Concluído com sucesso." : "Terminou com código " + res.ExitCode + ". Veja as mensagens acima.");
                        return D("ok", res.Ok);
                    }
                    finally { _toolBusy = false; }

                case "toolLog":
                    // The page can poll this during a long tool run to show the log as it grows.
                    return D("log", _toolLog.ToString(), "busy", _toolBusy);

                case "install":
                    // The install is queued on the UI thread with BeginInvoke and this command
                    // returns null at once, so the page does not wait for the result. Errors are
                    // reported in a message box inside the queued action.
                    _main.BeginInvoke(new Action(async () =>
                    {
                        if (!await Ui.EnsureSafetyAsync()) return;
                        bool ok = await Ui.Work("Instalando o IxsaLio no PC...", () =>
                        {
                            try { Installer.Install(true, true, null); return true; }
                            catch (Exception e) { Log.Error("Falha ao instalar", e); return false; }
                        });
                        if (!ok) Ui.Error("Não foi possível instalar. Confira se há espaço em disco e tente de novo.");
                        else { Installer.LaunchInstalledAfterExit(); Application.Exit(); }
                    }));
                    return null;

                case "dataDir":
                    // Any failure to open Explorer is ignored.
                    try { Process.Start("explorer.exe", "\"" + Brand.DataDir + "\""); } catch { }
                    return null;
            }
            // Commands that this switch does not match go on to the next handler.
            return await RunHistoryReportAndSearch(cmd, a);
        }

        /// <summary>
        /// The checks run in order on the upper-cased name, so a name with both NVIDIA and AMD
        /// words is "nvidia". For example, "AMD Radeon RX" gives "amd", and a null or unknown name
        /// gives "outro".
        /// </summary>
        static string Vendor(string name)
        {
            string up = (name ?? "").ToUpperInvariant();
            if (up.Contains("NVIDIA") || up.Contains("GEFORCE") || up.Contains("QUADRO")) return "nvidia";
            if (up.Contains("AMD") || up.Contains("RADEON")) return "amd";
            if (up.Contains("INTEL")) return "intel";
            return "outro";
        }

        /// <summary>
        /// Keeps only the digits of the Windows driver version and formats the last five as three
        /// digits, a dot and two digits. For example, "31.0.15.5222" gives the digits "310155222",
        /// the last five are "55222" and the result is "552.22". Other vendors, or fewer than five
        /// digits, give null.
        /// </summary>
        static string NvidiaVersion(string vendor, string winVer)
        {
            if (vendor != "nvidia" || string.IsNullOrEmpty(winVer)) return null;
            string digits = new string(winVer.Where(char.IsDigit).ToArray());
            if (digits.Length < 5) return null;
            string last = digits.Substring(digits.Length - 5);
            return last.Substring(0, 3) + "." + last.Substring(3);
        }

        /// <summary>
        /// Returns null for any vendor key other than the three known ones, and the page gets that
        /// as "toolName".
        /// </summary>
        static string ToolName(string v)
        {
            switch (v)
            {
                case "nvidia": return "NVIDIA App";
                case "amd": return "AMD Software: Adrenalin";
                case "intel": return "Intel Driver & Support Assistant";
                default: return null;
            }
        }

        /// <summary>
        /// Candidate paths for the vendor are tried in order, and the first file that exists is
        /// returned. NVIDIA has two spellings that differ in letter case, and Intel is checked
        /// under both Program Files folders. An unknown vendor gets an empty array and so null.
        /// </summary>
        static string ToolPath(string v)
        {
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string[] candidates = v == "nvidia"
                ? new[] { Path.Combine(pf, @"NVIDIA Corporation\NVIDIA app\CEF\NVIDIA app.exe"), Path.Combine(pf, @"NVIDIA Corporation\NVIDIA App\CEF\NVIDIA App.exe") }
                : v == "amd"
                ? new[] { Path.Combine(pf, @"AMD\CNext\CNext\RadeonSoftware.exe") }
                : v == "intel"
                ? new[] { Path.Combine(pf86, @"Intel\Driver and Support Assistant\DSATray.exe"), Path.Combine(pf, @"Intel\Driver and Support Assistant\DSATray.exe") }
                : new string[0];
            return candidates.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// An unknown vendor falls back to the Windows Update optional updates settings page.
        /// </summary>
        static string ToolUrl(string v)
        {
            switch (v)
            {
                case "nvidia": return "https://www.nvidia.com/pt-br/software/nvidia-app/";
                case "amd": return "https://www.amd.com/pt/support/download/drivers.html";
                case "intel": return "https://www.intel.com.br/content/www/br/pt/support/detect.html";
                default: return "ms-settings:windowsupdate-optionalupdates";
            }
        }

        /// <summary>
        /// The same fallback applies here: any vendor not listed opens the optional updates
        /// settings page.
        /// </summary>
        static string ManualUrl(string v)
        {
            switch (v)
            {
                case "nvidia": return "https://www.nvidia.com/pt-br/drivers/";
                case "amd": return "https://www.amd.com/pt/support/download/drivers.html";
                case "intel": return "https://www.intel.com.br/content/www/br/pt/download-center/home.html";
                default: return "ms-settings:windowsupdate-optionalupdates";
            }
        }

        void ToolLog(string line)
        {
            // The lock serializes appends, because ToolLog is called from tool output and undo
            // callbacks as well as from the command handlers.
            lock (_toolLog)
            {
                _toolLog.AppendLine(line);
                // The log is trimmed only past 60,000 characters, and then down to its last
                // 50,000, so it is not cut on every append. For example, a length of 60,100
                // removes the first 10,100 characters.
                if (_toolLog.Length > 60000) _toolLog.Remove(0, _toolLog.Length - 50000);
            }
        }
    }
}
