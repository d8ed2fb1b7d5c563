/*
 * Handles the web page's commands for game data, FPS capture, per-game profiles, a network lag
 * test, startup impact, achievements, cloud backup and referral codes. Most toggle and profile
 * commands change state and then return a fresh GamesData result, so the page can redraw from one
 * reply. Slow work runs through Task.Run or Ui.Work so the caller can await it. Any command not
 * matched here goes to RunOverlayGameCfgRamAndScore.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cylelix.Core;
using System.Web.Script.Serialization;

namespace Cylelix.UI.Web
{
    public partial class WebBridge
    {
        /// <summary>
        /// Routes the page commands handled here; any other command falls through to
        /// RunOverlayGameCfgRamAndScore at the end.
        /// </summary>
        private async Task<object> RunGamesCloudAndReferral(string cmd, Dictionary<string, object> a)
        {
            switch (cmd) {
            case "games2": return await Task.Run(() => GamesData());
            // These state-changing cases build GamesData on the calling thread, unlike games2,
            // which hands the same work to Task.Run.
            case "fpsArm": FpsTest.Armed = Bool(a, "on"); return GamesData();
            case "fpsDelete": FpsTest.Delete(Str(a, "when")); return GamesData();
            case "sampleSet": Overlay.Sampling = Bool(a, "on"); return GamesData();
            case "session": { string id = Str(a, "id"); var sp = await Task.Run(() => SessionLog.Load(id));
                // Each sample becomes a five-element array in the fixed order Fps, CpuT, GpuT,
                // Cpu, Gpu, so the page must read values by position.
                return D("points", sp.Select(p => (object)new object[] { p.Fps, p.CpuT, p.GpuT, p.Cpu, p.Gpu }).ToList()); }
            case "profileSet": { string exe = Str(a, "exe");
                // A null or empty exe is rejected before anything is saved. profileReset passes
                // its exe on without this check.
                if (string.IsNullOrEmpty(exe)) throw new InvalidOperationException("Jogo desconhecido.");
                // Dns is clamped to a minimum of zero, so a value of -3 is saved as 0.
                var p = new GameProfile { Power = Bool(a, "p"), Background = Bool(a, "b"), Ram = Bool(a, "r"), Quiet = Bool(a, "q"), Dns = Math.Max(0, Int(a, "d")) };
                GameProfiles.Save(exe, p); return GamesData(); }
            case "profileReset": GameProfiles.Reset(Str(a, "exe")); return GamesData();
            case "bloat": { var r = await Ui.Work("Testando o lag da sua internet (uns 25 segundos)...", () => Bufferbloat.Run());
                if (!r.Ok) return D("ok", false, "msg", r.Msg);
                // Latency figures are rounded to whole numbers, while the two Mbps values are
                // passed through unrounded.
                return D("ok", true, "idle", Math.Round(r.Idle), "down", Math.Round(r.Down), "up", Math.Round(r.Up), "added", Math.Round(r.Added),
                    "downMbps", r.DownMbps, "upMbps", r.UpMbps, "grade", r.Grade, "verdict", r.Verdict); }
            // "at" is null when no measurement exists. A null Tray reports autostart as false.
            case "startupImpact": return D("at", StartupImpact.MeasuredAt?.ToString("dd/MM 'às' HH:mm"), "can", StartupImpact.CanMeasureNow,
                "autostart", _main.Tray?.AutoStartOn ?? false);
            // CanMeasureNow is checked again here rather than relying on what an earlier
            // startupImpact reply showed.
            case "startupMeasure": if (!StartupImpact.CanMeasureNow) throw new InvalidOperationException("Só dá para medir nos primeiros 20 minutos depois de ligar o PC.");
                await Ui.Work("Medindo o peso de cada programa...", () => StartupImpact.Measure()); return D("ok", true);
            case "achievements": { var all = await Task.Run(() => Achievements.All());
                // Cur is rounded to one decimal place, and When becomes null for achievements that
                // have no date.
                return D("list", all.Select(x => (object)D("id", x.Id, "title", x.Title, "desc", x.Desc, "icon", x.Icon, "tier", x.Tier,
                    "cur", Math.Round(x.Cur, 1), "goal", x.Goal, "got", x.Got, "new", x.New, "when", x.When?.ToString("dd/MM/yyyy"))).ToList(),
                    "got", all.Count(x => x.Got), "total", all.Count); }
            // "logged" is true only when the account feature is enabled and the user is signed in.
            // "auto" counts as on when the setting is missing.
            case "cloudInfo": return D("logged", Account.Enabled && Account.LoggedIn, "last", Settings.Get("nuvem.ultimo", null),
                "auto", Settings.Get("nuvem.auto", "1") == "1");
            case "cloudAuto": Settings.Set("nuvem.auto", Bool(a, "on") ? "1" : "0"); return D("auto", Bool(a, "on"));
            case "cloudSave": { var last = await Ui.Work("Salvando na sua conta...", () => CloudSave());
                return D("msg", "Backup salvo na sua conta. Depois de formatar, é só entrar e restaurar.", "last", last); }
            case "cloudRestore": { var b = await Ui.Work("Buscando o backup da sua conta...", () => Account.LoadBackup());
                if (string.IsNullOrEmpty(b.Item1)) throw new InvalidOperationException("Ainda não há backup na sua conta. Salve um primeiro no PC de origem.");
                // RoundtripKind keeps the stored UTC marker, so ToLocalTime converts correctly. If
                // parsing fails, dd keeps default(DateTime).
                DateTime.TryParse(b.Item2, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dd);
                string quando = string.Format("Backup de {0:dd/MM/yyyy 'às' HH:mm}", dd.ToLocalTime()) + (string.IsNullOrEmpty(b.Item3) ? "" : " (PC " + b.Item3 + ")");
                // If the user declines, OperationCanceledException ends the command before any
                // import happens.
                if (!Ui.Confirm("Restaurar da conta", quando + ".\n\nVamos religar os ajustes e trazer suas preferências.", "Continuar", false)) throw new OperationCanceledException();
                // Carriage returns are removed first, so CRLF and LF backups split into the same
                // lines.
                return await ImportLines(b.Item1.Replace("\r", "").Split('\n'), true); }
            case "referral": { if (!Account.Enabled || !Account.LoggedIn) return D("logged", false);
                var r = await Task.Run(() => Account.Referral());
                // The invite count is cached in settings using invariant culture, so it stays in
                // the same digit format on any locale.
                Settings.Set("indique.n", r.Item2.ToString(System.Globalization.CultureInfo.InvariantCulture));
                return D("logged", true, "code", r.Item1, "invites", r.Item2, "days", r.Item3, "by", r.Item4); }
            case "referralRedeem": {
                // A missing code becomes an empty string and is trimmed before it is redeemed.
                var msg = await Ui.Work("Aplicando o código...", () => Account.RedeemReferral((Str(a, "code") ?? "").Trim()));
                return D("msg", msg); }
            // Clipboard errors are swallowed, so this command always reports ok.
            case "copyText": try { Clipboard.SetText((Str(a, "text") ?? "")); } catch { } return D("ok", true);
            }
            return await RunOverlayGameCfgRamAndScore(cmd, a);
        }
    }
}
