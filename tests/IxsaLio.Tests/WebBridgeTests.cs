/*
 * Runs the web look's commands through WebBridge.Run as the page sends them. Args turns an
 * anonymous object into the JSON dictionary the page would post, and Run serializes the result and
 * parses it back, so tests see numbers, lists and dictionaries as the page would. Each test builds
 * a MainForm with a licence already valid, wraps it in a WebShell and takes its private _bridge by
 * reflection. Before each command Run starts a timer that answers every open DarkDialog, records
 * its title in _asked, and pumps until the task ends. Keep snapshots data-folder files and puts
 * them back on dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Cylelix.Core;
using Cylelix.UI;
using Cylelix.UI.Web;
using Microsoft.Win32;
using Xunit;
using static IxsaLio.Tests.Gui;

namespace IxsaLio.Tests
{
    /// <summary>
    /// The new look's jobs, sent through WebBridge.Run as the page sends them: arguments and
    /// results go through JSON as on the wire, on a WinForms context pumped like the UI thread.
    /// Questions the program asks (DarkDialog, as the web look is not up) are answered as each
    /// test says and counted.
    /// </summary>
    public class WebBridgeTests : IDisposable
    {
        /// <summary>
        /// MaxJsonLength is raised so large results are not rejected by the serializer's default
        /// length limit.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly SynchronizationContext _prev = SynchronizationContext.Current;
        readonly MainForm _main;
        readonly WebShell _shell;
        readonly WebBridge _bridge;
        /// <summary>
        /// Titles of the dialogs answered, in the order they appeared; tests check how many
        /// questions a command asked.
        /// </summary>
        readonly List<string> _asked = new List<string>();

        public WebBridgeTests()
        {
            // Installed before the forms are built, so their awaits resume on this thread while
            // Pump runs.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Behind the licence gate, as Program.Main hands it over: a licence already found valid.
            _main = new MainForm(new LicenseInfo { Valid = true, Customer = "Teste" }, true);
            _shell = new WebShell(_main);
            // The shell keeps its bridge in a private field, which is read here by reflection.
            _bridge = (WebBridge)typeof(WebShell).GetField("_bridge", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_shell);
        }

        public void Dispose()
        {
            // The shell is disposed before the form it wraps, then the previous context comes
            // back.
            _shell.Dispose();
            _main.Dispose();
            SynchronizationContext.SetSynchronizationContext(_prev);
        }

        /// <summary>
        /// Null becomes an empty object, and the round trip yields the same dictionary shape a
        /// parsed page message has.
        /// </summary>
        static Dictionary<string, object> Args(object a) { return Json.Deserialize<Dictionary<string, object>>(Json.Serialize(a ?? new { })); }
        static Dictionary<string, object> D(object o) { return (Dictionary<string, object>)o; }
        /// <summary>
        /// JSON arrays come back as an enumerable, which L turns into a list.
        /// </summary>
        static List<object> L(object o) { return ((IEnumerable)o).Cast<object>().ToList(); }

        sealed class Kept : IDisposable
        {
            public Action Back;
            /// <summary>
            /// Runs the restore action given by Keep.
            /// </summary>
            public void Dispose() { Back(); }
        }

        /// <summary>Puts these files of the data folder back as they were, when disposed.</summary>
        static IDisposable Keep(params string[] names)
        {
            // Maps each full path to its bytes, or to null when the file was missing.
            var old = names.Select(n => Path.Combine(Brand.DataDir, n)).ToDictionary(f => f, f => File.Exists(f) ? File.ReadAllBytes(f) : null);
            // On dispose a saved file is written back and a missing one is deleted.
            return new Kept { Back = () => { foreach (var kv in old) if (kv.Value != null) File.WriteAllBytes(kv.Key, kv.Value); else File.Delete(kv.Key); } };
        }

        /// <summary>Sends one command as the page does and gives back what the page would receive.</summary>
        object Run(string cmd, object args = null, bool answer = false)
        {
            // The closer runs before the command: some ask before their first await.
            using (var closer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                // Every 50 ms, every open DarkDialog is answered, OK when answer is true and
                // Cancel otherwise.
                closer.Tick += delegate
                {
                    foreach (var f in Application.OpenForms.OfType<DarkDialog>().ToList())
                    {
                        _asked.Add(f.Text);
                        // Setting DialogResult closes the modal dialog with that result.
                        f.DialogResult = answer ? DialogResult.OK : DialogResult.Cancel;
                    }
                };
                closer.Start();
                var t = _bridge.Run(cmd, Args(args));
                Pump(() => t.IsCompleted, 120);
                // GetResult rethrows the command's own exception instead of an AggregateException,
                // so tests can assert on its type and message.
                return Json.DeserializeObject(Json.Serialize(t.GetAwaiter().GetResult()));
            }
        }

        [Fact]
        public void InitMarksThePageStartedAndThePageIsServedFromTheProgram()
        {
            // The page counts as started only once init has run.
            Assert.False(_shell.Started);
            // Under Mono the Windows folder reads as "", so init's system-drive probe fails and the
            // page gets that error; the page counts as started either way.
            Record.Exception(() => Run("init"));
            Assert.True(_shell.Started);
            using (var s = WebAssets.Open("/"))
            {
                string html = new StreamReader(s).ReadToEnd();
                Assert.Contains("src=\"app.js\"", html);
                Assert.Contains("href=\"app.css\"", html);
            }
            // app.js must post each command with its id, name and arguments.
            using (var s = WebAssets.Open("/app.js")) Assert.Contains("postMessage({ id, cmd, args", new StreamReader(s).ReadToEnd());
            // app.css is served as well.
            Assert.NotNull(WebAssets.Open("/app.css"));
        }

        [Fact]
        public void AChangingCommandRunsAloneWhileADialogAnswerGetsThrough()
        {
            // historyClear asks first. While its question is open, the page tries another changing
            // command, answers a web dialog and reads a page.
            Task<object> first = null, second = null, answer = null, read = null;
            using (var t = new System.Windows.Forms.Timer { Interval = 50 })
            {
                t.Tick += delegate
                {
                    var f = Application.OpenForms.OfType<DarkDialog>().FirstOrDefault();
                    // Acts once, on the first tick after the question is open; the check on second
                    // stops repeats.
                    if (f == null || second != null) return;
                    second = _bridge.Run("historyClear", Args(null));
                    answer = _bridge.Run("dialogAnswer", Args(new { id = 1, ok = true }));
                    read = _bridge.Run("history", Args(null));
                    // Cancelling the question ends the first historyClear.
                    f.DialogResult = DialogResult.Cancel;
                };
                t.Start();
                first = _bridge.Run("historyClear", Args(null));
                // Waits until both the first command and the history read have finished.
                Pump(() => first.IsCompleted && read != null && read.IsCompleted, 120);
            }
            // The cancelled question ends the first command with an OperationCanceledException or
            // a subtype.
            Assert.ThrowsAny<OperationCanceledException>(() => first.GetAwaiter().GetResult());
            // A second changing command is refused while the first is still running.
            Assert.Equal("Aguarde: ainda estou terminando a ação anterior.", Assert.Throws<InvalidOperationException>(() => second.GetAwaiter().GetResult()).Message);
            // dialogAnswer gets through even while the first command is running, and it returns
            // null.
            Assert.Null(answer.Result);
            // A plain read also goes through and returns the history list.
            Assert.True(D(read.Result).ContainsKey("list"));
            // The shell kept the answer for dialog 1, so that dialog returns at once.
            Assert.Equal(DialogResult.OK, _shell.Dialog("Pergunta", "Texto", "Sim", "Não", false));
            // The cancelled action left the page free: the next changing command runs.
            Assert.Equal(0, D(Run("historyClear", null, true))["total"]);
        }

        [Fact]
        public void EveryLinkOfTheDispatchAnswersAndAnUnknownCommandIsRefused()
        {
            // One command of each link: RunCore, RunPages, RunCheckupAndToolPages, RunHistoryReportAndSearch,
            // RunGamesCloudAndReferral, RunOverlayGameCfgRamAndScore, RunBootBuyAndTelemetry, RunSensors.
            Assert.True(D(Run("overlayCfg")).ContainsKey("pos"));
            // The customer comes from the LicenseInfo given to MainForm in the constructor.
            Assert.Equal("Teste", D(Run("license"))["customer"]);
            Assert.IsAssignableFrom<IEnumerable>(Run("drivers"));
            Assert.True(D(Run("report")).ContainsKey("days"));
            Assert.True(D(Run("cloudInfo")).ContainsKey("auto"));
            Assert.True(D(Run("scoreGet")).ContainsKey("best"));
            Assert.True(D(Run("bootGet")).ContainsKey("on"));
            var sensors = D(Run("sensors"));
            Assert.IsAssignableFrom<IEnumerable>(sensors["groups"]);
            // The keys of hi must come in exactly this order.
            Assert.Equal(new[] { "cpu", "gpu", "placa", "ram", "disco" }, D(sensors["hi"]).Keys);
            // A command no link handles is refused with its name in the message.
            Assert.Equal("Comando desconhecido: semComando", Assert.Throws<InvalidOperationException>(() => Run("semComando")).Message);
        }

        /// <summary>
        /// Registry path under HKCU used by the keyboard-delay tweak.
        /// </summary>
        const string Keyboard = @"Control Panel\Keyboard";

        [Fact]
        public void TweakSearchAndHistoryFollowAChangeAndUndoIt()
        {
            // Serialized so the finally block can restore the value, even when it was missing.
            string before = Reg.Serialize(Hive.HKCU, Keyboard, "KeyboardDelay");
            // Each call reruns searchIndex, so every read shows the current state.
            Func<Dictionary<string, object>> found = () => L(Run("searchIndex")).Select(D).Single(x => Equals(x["id"], "input.keydelay"));
            try
            {
                // The value is set to "1", which the search must read as not applied.
                Reg.Set(Hive.HKCU, Keyboard, "KeyboardDelay", "1", RegistryValueKind.String);
                Assert.Equal("Mouse e teclado", found()["page"]);
                Assert.Equal(false, found()["on"]);
                // A question about the restore point, if one comes, is answered yes.
                Assert.Equal(true, D(Run("apply", new { id = "input.keydelay" }, true))["applied"]);
                Assert.Equal(true, found()["on"]);

                var h = D(Run("history"));
                var e = D(L(h["list"])[0]);
                Assert.Equal("tweak-on", e["kind"]);
                Assert.Equal(true, e["undo"]);
                // Undoing a tweak-on entry switches the tweak back off and adds a tweak-off entry
                // on top.
                Assert.Equal(false, D(Run("historyUndo", new { kind = e["kind"], @ref = e["ref"], title = e["title"] }))["applied"]);
                Assert.Equal(false, found()["on"]);
                Assert.Equal("tweak-off", D(L(D(Run("history"))["list"])[0])["kind"]);
                // Answered yes, the clear empties the list.
                Assert.Empty(L(D(Run("historyClear", null, true))["list"]));
            }
            finally { Reg.Restore(Hive.HKCU, Keyboard, "KeyboardDelay", before); }
        }

        [Fact]
        public void ReportAchievementsAndBeforeAndAfterShowWhatWasRecorded()
        {
            // Restored in finally, since reportSet below changes it.
            bool on = WeeklyReport.Enabled;
            using (Keep("liberado.dat", "medicoes.dat"))
                try
                {
                    // 2L << 30 is 2147483648 bytes, 2 GiB, which the faxina1 achievement must
                    // count as earned.
                    Stats.AddFreed(2L << 30);
                    var a = D(Run("achievements"));
                    var list = L(a["list"]).Select(D).ToList();
                    // The total reported equals the number of achievements listed.
                    Assert.Equal(list.Count, a["total"]);
                    Assert.Equal(true, list.Single(x => Equals(x["id"], "faxina1"))["got"]);

                    // The report always covers seven days.
                    Assert.Equal(7, L(D(Run("report"))["days"]).Count);
                    Assert.Equal(false, D(Run("reportSet", new { on = false }))["on"]);
                    Assert.Equal(false, D(Run("report"))["on"]);

                    // Two measurements as the program saves them: the first and the last are compared.
                    Measurements.Reset();
                    // The before snapshot: 30500 ms boot and 2048 MB free.
                    Measurements.Save(new Snapshot { Date = new DateTime(2024, 1, 2, 9, 0, 0), BootMs = 30500, RamUsedMb = 4000, Processes = 200, Services = 120, StartupApps = 12, FreeDiskMb = 2048 });
                    Measurements.Save(new Snapshot { Date = new DateTime(2024, 2, 3, 9, 0, 0), BootMs = 18000, RamUsedMb = 3000, Processes = 150, Services = 100, StartupApps = 5, FreeDiskMb = 4096 });
                    var c = D(Run("compare"));
                    var b = D(c["before"]);
                    // 30500 ms is reported as 30.5, 2048 MB as 2048 × 1024 × 1024 = 2147483648
                    // bytes, and the date in dd/MM/yyyy HH:mm.
                    Assert.Equal(new object[] { 2, "02/01/2024 09:00", 30.5m, 2147483648L }, new[] { c["count"], b["date"], Convert.ToDecimal(b["boot"]), Convert.ToInt64(b["free"]) });
                    // The after side is the last snapshot saved, with 5 start-up apps.
                    Assert.Equal(5, D(c["after"])["startup"]);
                    // The impact total includes the 2 GiB added above.
                    Assert.True(Convert.ToInt64(D(Run("impact"))["freed"]) >= 2L << 30);
                }
                finally { WeeklyReport.Enabled = on; }
        }

        [Fact]
        public void MyGamesDeletesAnFpsTestAndArmsTheTestAndSampling()
        {
            bool sampling = Overlay.Sampling;
            using (Keep("fpsteste.csv"))
                try
                {
                    // One semicolon-separated test line; the games2 result must report its average
                    // of 90.
                    File.AppendAllText(Path.Combine(Brand.DataDir, "fpsteste.csv"), "Jogo do Teste;jogoteste;2024-03-05T10:00:00.0000000;90;60;120;60;antes\n");
                    var g = D(L(D(Run("games2"))["tests"]).Select(D).Single(x => Equals(x["game"], "Jogo do Teste")));
                    var t = D(L(g["all"]).Single());
                    Assert.Equal(90, t["avg"]);
                    // The page sends back the "when" it was given.
                    var after = D(Run("fpsDelete", new { when = t["when"] }));
                    // Deleting the game's only test also removes the game from the list.
                    Assert.DoesNotContain(L(after["tests"]).Select(D), x => Equals(x["game"], "Jogo do Teste"));

                    Assert.Equal(true, D(Run("fpsArm", new { on = true }))["armed"]);
                    Assert.Equal(false, D(Run("fpsArm", new { on = false }))["armed"]);
                    Assert.Equal(false, D(Run("sampleSet", new { on = false }))["sampling"]);
                    // An unknown session id gives an empty list of points.
                    Assert.Empty(L(D(Run("session", new { id = "nenhuma" }))["points"]));
                }
                finally { Overlay.Sampling = sampling; }
        }

        [Fact]
        public void TurboPerGameSavesAGamesProfileAndPutsTheDefaultBack()
        {
            // A copy of /bin/sleep under a random game-like name in the temp folder.
            string name = "jogo" + Guid.NewGuid().ToString("N").Substring(0, 6), file = Path.Combine(Path.GetTempPath(), name + ".exe");
            File.Copy("/bin/sleep", file);
            // Picks this test's profile out of a result by its exe name.
            Func<object, Dictionary<string, object>> mine = d => L(D(d)["profiles"]).Select(D).Single(x => Equals(x["exe"], name));
            try
            {
                GameMode.AddCustom(file);
                var p = mine(Run("games2"));
                // A newly added game has no custom profile until profileSet runs.
                Assert.Equal(false, p["custom"]);
                p = mine(Run("profileSet", new { exe = name, p = false, b = true, r = false, q = true, d = 1 }));
                // The flags come back as sent, and the profile is now custom.
                Assert.Equal(new object[] { true, false, true, false, true, 1 }, new[] { p["custom"], p["p"], p["b"], p["r"], p["q"], p["d"] });
                // GameProfiles.For reads Power as false, matching p.
                Assert.False(GameProfiles.For(name).Power);
                p = mine(Run("profileReset", new { exe = name }));
                // A reset clears the custom mark and brings p and d back to true and 0.
                Assert.Equal(new object[] { false, true, 0 }, new[] { p["custom"], p["p"], p["d"] });
            }
            finally
            {
                GameProfiles.Reset(name);
                GameMode.RemoveCustom(name);
                File.Delete(file);
            }
        }

        [Fact]
        public void GameSettingsApplyTheRecommendedValuesAndUndoThem()
        {
            // Mono takes the application data folder from XDG_CONFIG_HOME, so the game's options
            // file is looked for under this temp folder.
            string xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), dir = Path.Combine(Path.GetTempPath(), "cfg-" + Guid.NewGuid().ToString("N"));
            string options = Path.Combine(dir, ".minecraft", "options.txt"), text = "renderDistance:32\nsimulationDistance:32\ngraphicsMode:2\nfov:0.5\n";
            Directory.CreateDirectory(Path.GetDirectoryName(options));
            File.WriteAllText(options, text);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            try
            {
                var g = L(D(Run("gameCfg"))["games"]).Select(D).Single(x => Equals(x["game"], "Minecraft (Java)"));
                Assert.Contains(L(g["changes"]).Select(D), c => Equals(c["label"], "Distância de renderização"));
                var d = D(Run("gameCfgApply", new { id = g["id"] }));
                Assert.Contains("aplicados no Minecraft", (string)d["msg"]);
                // Applying records a backup for the game.
                Assert.NotNull(L(d["games"]).Select(D).Single()["backup"]);
                // Only the recommended values change: the render distance is rewritten and the fov
                // line stays.
                Assert.DoesNotContain("renderDistance:32", File.ReadAllText(options));
                Assert.Contains("fov:0.5", File.ReadAllText(options));
                d = D(Run("gameCfgUndo", new { id = g["id"] }));
                // Undo restores the file text exactly, and the backup mark is then empty.
                Assert.Equal(text, File.ReadAllText(options));
                Assert.True(string.IsNullOrEmpty((string)L(d["games"]).Select(D).Single()["backup"]));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdg);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ScoreIsMeasuredAndJoinsTheRankingOnlyWithAnAccount()
        {
            using (StandIn.Start())
                try
                {
                    var s = D(Run("scoreRun"));
                    int total = (int)D(s["last"])["total"];
                    Assert.True(total > 0);
                    // Without an account the score is measured but not sent, so sent is null.
                    Assert.Null(s["sent"]);
                    // Joining the ranking needs an account.
                    Assert.Equal("Entre na sua conta Cylelix para participar do ranking.", Assert.Throws<InvalidOperationException>(() => Run("rankingSet", new { on = true })).Message);
                    Assert.Equal(false, D(Run("ranking"))["logged"]);

                    Account.Register("Ana", "t" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@exemplo.com", "segredo1", "");
                    // Once registered, turning the ranking on sends the last score and reports
                    // "ok".
                    s = D(Run("rankingSet", new { on = true }));
                    Assert.Equal("ok", s["sent"]);
                    Assert.Equal(true, s["ranking"]);
                    // The score just measured appears in the ranking's top list.
                    Assert.Contains(L(D(Run("ranking"))["top"]).Select(D), x => (int)x["score"] == total);
                    Assert.Equal(false, D(Run("rankingSet", new { on = false }))["ranking"]);
                    // Turning the ranking off leaves this account's score out of the top list.
                    Assert.Empty(L(D(Run("ranking"))["top"]));
                }
                finally
                {
                    // Resets the ranking setting along with the account.
                    Settings.Set("ranking.on", "0");
                    Account.Logout();
                    File.Delete(Path.Combine(Brand.DataDir, "licenca.email"));
                }
        }

        [Fact]
        public void AppearanceKeepsOnlyValidChoicesAndTheOverlayItemsInOrder()
        {
            // Each setting goes back to what it was, or to what it reads as when never set.
            var before = new Dictionary<string, string> { { "web.tema", "volt" }, { "web.acento", "auto" }, { "web.leve", "auto" }, { "alerta.temp", "1" }, { "overlay.itens", Overlay.Items }, { "overlay.tam", "m" }, { "overlay.opac", "100" } }
                .ToDictionary(kv => kv.Key, kv => Settings.Get(kv.Key, null) ?? kv.Value);
            try
            {
                // The accent "vermelho" is not kept, so the accent stays as before, while the
                // theme, lite mode and alert change.
                var l = D(Run("look", new { theme = "neon", accent = "vermelho", lite = "on", tempAlert = "0" }));
                Assert.Equal(new object[] { "neon", before["web.acento"], "on", true, "0" }, new[] { l["theme"], l["accent"], l["lite"], l["liteOn"], l["tempAlert"] });
                // The theme "rosa" is not accepted, so neon remains; a hex colour is taken as
                // given.
                l = D(Run("look", new { theme = "rosa", accent = "#12abEF" }));
                Assert.Equal(new object[] { "neon", "#12abEF" }, new[] { l["theme"], l["accent"] });

                // Items lose the duplicate and the unknown entry and come back in the order
                // "fps,ram"; an opacity of 150 is capped at 100.
                var o = D(Run("overlaySet", new { items = "ram,fps,fps,xx", size = "g", opac = 150 }));
                Assert.Equal(new object[] { "fps,ram", "g", 100 }, new[] { o["items"], o["size"], o["opac"] });
                Assert.Equal("fps,ram", D(Run("overlayGet"))["items"]);
            }
            finally { foreach (var kv in before) Settings.Set(kv.Key, kv.Value); }
        }

        [Fact]
        public void MyAccountSavesTheNameImportsItsOwnExportedBackupAndWipesLocalData()
        {
            // Stays null until the export has run, so the finally block knows whether there is a
            // file to delete.
            string file = null, theme = Settings.Get("web.tema", "volt");
            using (Keep("modojogo.csv", "medicoes.dat", "liberado.dat", "ultima-limpeza.txt", "historico.csv", "fpsteste.csv", "impacto.txt"))
            using (StandIn.Start())
                try
                {
                    Account.Register("Ana", "t" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@exemplo.com", "segredo1", "");
                    var n = D(Run("saveName", new { name = "  Bia Souza " }));
                    // The name is trimmed, and first is its first word.
                    Assert.Equal(new object[] { "Nome salvo.", "Bia Souza", "Bia" }, new[] { n["msg"], n["name"], n["first"] });

                    Settings.Set("web.tema", "neon");
                    Assert.Contains("Backup salvo em Documentos\\Cylelix", (string)D(Run("exportSettings"))["msg"]);
                    // The file the export wrote under the Personal folder, named with today's date
                    // in yyyy-MM-dd.
                    file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Cylelix", "backup-cylelix-" + DateTime.Now.ToString("yyyy-MM-dd") + ".cylelix");
                    // Changed after the export, so the restore visibly brings back neon.
                    Settings.Set("web.tema", "eletrico");
                    // The file the program wrote, brought back from the account as after formatting.
                    Account.SaveBackup(File.ReadAllText(file));
                    // The restore asks once, is answered yes, and tells the page to reload.
                    var r = D(Run("cloudRestore", null, true));
                    Assert.Equal(true, r["reload"]);
                    Assert.Equal("neon", Settings.Get("web.tema", null));
                    Assert.Equal(new[] { "Restaurar da conta" }, _asked);

                    var w = D(Run("wipeLocal"));
                    // After the wipe, the name shown is the licence's customer and no avatar
                    // remains.
                    Assert.Equal(new object[] { "Seus dados deste PC foram apagados.", "Teste", null }, new[] { w["msg"], w["name"], w["avatar"] });
                    Assert.False(File.Exists(Path.Combine(Brand.DataDir, "conta.nome")));
                }
                finally
                {
                    Settings.Set("web.tema", theme);
                    // The folder is removed only when empty; the IOException from a folder that
                    // still has files is ignored.
                    if (file != null) { File.Delete(file); try { Directory.Delete(Path.GetDirectoryName(file)); } catch (IOException) { } }
                    Account.Logout();
                    File.Delete(Path.Combine(Brand.DataDir, "licenca.email"));
                }
        }

        [Fact]
        public void MemoryPageNeverClosesTheProgramsOwnProcessesAndClosesAnotherApp()
        {
            // The list of memory-heavy processes holds at most 8 entries.
            Assert.InRange(L(D(Run("ramHogs"))["list"]).Count, 0, 8);
            // Refused before any question: the program itself and its WebView2 processes.
            foreach (var own in new[] { "IxsaLio", "msedgewebview2" })
            {
                // Both commands refuse the program's own processes before asking anything, so
                // _asked stays empty.
                Assert.Equal("Esse processo é do Windows ou de um jogo e não pode ser fechado por aqui.", Assert.Throws<InvalidOperationException>(() => Run("ramClose", new { name = own })).Message);
                Assert.StartsWith("Este programa é do Windows", Assert.Throws<InvalidOperationException>(() => Run("closeApp", new { name = own })).Message);
            }
            Assert.Empty(_asked);

            // A copy of /bin/sleep under a random name, so only this test's process matches.
            string name = "wbsleep" + new Random().Next(100, 999), file = Path.Combine(Path.GetTempPath(), name);
            File.Copy("/bin/sleep", file);
            // Sleeps 120 s; it must end long before that once it is closed.
            using (var p = Process.Start(new ProcessStartInfo(file, "120") { UseShellExecute = false }))
                try
                {
                    // Answered yes, the process is closed and exits within 5 s, after exactly one
                    // question.
                    var r = D(Run("ramClose", new { name }, true));
                    Assert.Contains("fechado", (string)r["msg"]);
                    Assert.True(p.WaitForExit(5000));
                    Assert.Single(_asked);
                }
                finally { if (!p.HasExited) p.Kill(); File.Delete(file); }
        }

        [Fact]
        public void ConnectionTestAndLagTestMeasureTheLine()
        {
            // The probe target is the loopback address, so the quality test sees no loss.
            Environment.SetEnvironmentVariable("IXSALIO_PROBE", "127.0.0.1");
            try
            {
                var q = D(Run("netQuality"));
                Assert.Equal(true, q["ok"]);
                Assert.Equal(0, Convert.ToInt32(q["loss"]));
                // A clean line gets the best verdict.
                Assert.Equal("Ótima para jogar online.", q["verdict"]);
                using (StandIn.Start())
                {
                    // The lag test measures download against the local test server.
                    var b = D(Run("bloat"));
                    Assert.Equal(true, b["ok"]);
                    Assert.True(Convert.ToDouble(b["downMbps"]) > 0.5);
                    Assert.False(string.IsNullOrEmpty((string)b["grade"]));
                    // Once the idle phase is over the probe goes to an address of the test's veth
                    // link that no host answers: a loaded ping that always times out is the worst
                    // lag, not none.
                    using (new System.Threading.Timer(_ => Environment.SetEnvironmentVariable("IXSALIO_PROBE", "10.0.9.3"), null, 4000, Timeout.Infinite))
                        b = D(Run("bloat"));
                    // Timed-out pings count as 1200 on both the down and up phases, which grades
                    // F.
                    Assert.Equal(new object[] { 1200.0, 1200.0, "F" }, new[] { Convert.ToDouble(b["down"]), Convert.ToDouble(b["up"]), b["grade"] });
                }
            }
            finally { Environment.SetEnvironmentVariable("IXSALIO_PROBE", null); }
        }
    }
}
