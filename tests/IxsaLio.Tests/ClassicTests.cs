/*
 * Drives the real main window of the classic look through the Gui helpers All, Pump and Click.
 * Each test calls Open and then Go or Navigate, waits with Pump for background work on the page,
 * and answers dialogs with Answering. Answering uses a timer that keeps firing inside each
 * dialog's modal loop. The constructor installs a WinForms synchronization context, sets
 * IXSALIO_PROBE and IXSALIO_STUBS, and starts the StandIn server. Dispose exits and disposes the
 * form, then undoes the environment changes, the stubs folder and the context in reverse. Tests
 * that change the registry, settings or files restore them in their own finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Cylelix.Core;
using Cylelix.UI;
using Cylelix.UI.Pages;
using Microsoft.Win32;
using Xunit;
using static IxsaLio.Tests.Gui;

namespace IxsaLio.Tests
{
    /// <summary>
    /// The classic look as a user meets it: the main window started hidden behind the licence gate
    /// (a valid licence handed to it, never a key), each menu item opened with Navigate, the
    /// settings dialog and the tray menu. The licence server is the stand-in, every fixed internet
    /// address is measured on this machine, and the Windows tools keep their state in a folder of
    /// this test.
    /// </summary>
    public class ClassicTests : IDisposable
    {
        /// <summary>
        /// Captured so that Dispose can give back whatever context the test runner had.
        /// </summary>
        readonly SynchronizationContext _prev = SynchronizationContext.Current;
        readonly StandIn _server;
        /// <summary>
        /// A unique folder per test instance; its path is handed on through IXSALIO_STUBS, and
        /// Dispose deletes it.
        /// </summary>
        readonly string _stubs = Path.Combine(Path.GetTempPath(), "classic-" + Guid.NewGuid().ToString("N"));
        MainForm _form;

        public ClassicTests()
        {
            // Work that the pages post back through SynchronizationContext then runs on this
            // thread whenever Pump or a modal loop processes messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // As the class summary says, the fixed internet addresses are measured on this
            // machine, through the loopback address given here.
            Environment.SetEnvironmentVariable("IXSALIO_PROBE", "127.0.0.1");
            Directory.CreateDirectory(_stubs);
            Environment.SetEnvironmentVariable("IXSALIO_STUBS", _stubs);
            // Started after the variables are set and disposed in Dispose.
            _server = StandIn.Start();
        }

        public void Dispose()
        {
            // Skipped when the form is already disposed, as after the tray test's "Sair".
            if (_form != null && !_form.IsDisposed) _form.ExitApp();
            // Mono's Application.Exit posts a quit that would end the next modal loop at once.
            Application.DoEvents();
            _form?.Dispose();
            // Clears the static reference, so the next test does not find this form in Ui.Main.
            Ui.Main = null;
            _server.Dispose();
            Environment.SetEnvironmentVariable("IXSALIO_STUBS", null);
            Environment.SetEnvironmentVariable("IXSALIO_PROBE", null);
            // Errors while deleting are ignored, so cleanup never fails the test.
            try { Directory.Delete(_stubs, true); } catch { }
            SynchronizationContext.SetSynchronizationContext(_prev);
        }

        // As with --bandeja: Show creates the handle (tray, Game Mode) and the window stays hidden.
        MainForm Open()
        {
            // A licence object marked valid is passed in directly; the second argument starts the
            // window hidden, as the comment above describes.
            _form = new MainForm(new LicenseInfo { Valid = true, Customer = "Teste" }, true);
            _form.Show();
            return _form;
        }

        // The page in front is the first in the content area (SelectClassic brings it there).
        T Go<T>(string menu) where T : Page
        {
            _form.Navigate(menu);
            // The cast throws if the first page is not of type T, which makes a wrong menu name
            // fail the test.
            return (T)All(_form).OfType<Page>().First();
        }

        /// <summary>
        /// First throws when no button has exactly this text.
        /// </summary>
        static NButton Button(Control c, string text) { return All(c).OfType<NButton>().First(b => b.Text == text); }

        /// <summary>
        /// Runs the action and pumps until the given number of windows has opened and been answered
        /// (from inside their modal loops, after a look at each) and done holds; gives the windows.
        /// </summary>
        static List<Form> Answering(DialogResult answer, int windows, Action act, Func<bool> done = null, Action<Form> look = null)
        {
            // Dialogs are collected in the order they were first seen; that order is what the
            // callers assert.
            var seen = new List<Form>();
            // A WinForms timer keeps firing while ShowDialog runs its own loop, so it can answer
            // dialogs that block the act call.
            using (var t = new System.Windows.Forms.Timer { Interval = 50 })
            {
                t.Tick += delegate
                {
                    // ToList takes a snapshot before any DialogResult is set, because setting it
                    // ends that dialog's modal loop and changes OpenForms.
                    foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !seen.Contains(f)).ToList())
                    { seen.Add(f); look?.Invoke(f); f.DialogResult = answer; }
                };
                t.Start();
                act();
                // With windows = 0, only the done condition and the absence of any open dialog are
                // waited for.
                Pump(() => seen.Count >= windows && Application.OpenForms.Cast<Form>().All(f => !f.Modal) && (done == null || done()));
            }
            return seen;
        }

        static string OldFile(string dir, int mb)
        {
            Directory.CreateDirectory(dir);
            string f = Path.Combine(dir, "velho.tmp");
            // mb << 20 is mb MiB of zeros: 3 gives 3,145,728 bytes.
            File.WriteAllBytes(f, new byte[mb << 20]);
            // Backdated three days; the cleanup tests then expect the file to be gone.
            File.SetLastWriteTime(f, DateTime.Now.AddDays(-3));
            return f;
        }

        [Fact]
        public void DashboardGreetsTheCustomerAndCountsThePendingRecommendedTweaks()
        {
            Open();
            // Right after Open the dashboard is already the first page, so no Navigate is needed.
            var page = (DashboardPage)All(_form).OfType<Page>().First();
            // The badge stays null until the count is done, so the wait comes before either
            // assert.
            Pump(() => page.Header.BadgeText != null);
            Assert.Equal("Olá, " + Account.DisplayName(_form.License).Split(' ')[0] + "!", page.Header.Title);
            // The expected count uses the same rule: recommended tweaks that are not applied yet.
            int pending = TweakCatalog.All.Count(t => t.Recommended && !t.SafeIsApplied());
            Assert.Equal(pending + " ajustes recomendados disponíveis", page.Header.BadgeText);
        }

        [Fact]
        public void CheckupShowsWhatToImproveAndItsFixMovesTheCardToInOrder()
        {
            const string key = @"System\GameConfigStore", cap = @"Software\Microsoft\Windows\CurrentVersion\GameDVR";
            string dvr0 = Reg.Serialize(Hive.HKCU, key, "GameDVR_Enabled"), cap0 = Reg.Serialize(Hive.HKCU, cap, "AppCaptureEnabled");
            try
            {
                // Recording is forced on so the card starts out as "Atenção".
                Reg.Set(Hive.HKCU, key, "GameDVR_Enabled", 1, RegistryValueKind.DWord);
                Reg.Set(Hive.HKCU, cap, "AppCaptureEnabled", 1, RegistryValueKind.DWord);
                Open();
                var page = Go<GamerCheckPage>("Checkup Gamer");
                // The card is looked up again on each call and disposed cards are skipped, because
                // after the fix the page shows a new card with the same title.
                Func<ActionCard> dvr = () => All(page).OfType<ActionCard>().FirstOrDefault(c => c.Title == "Gravação em segundo plano" && !c.IsDisposed);
                Pump(() => dvr() != null);
                Assert.Equal("Atenção", dvr().BadgeText);
                var fix = dvr().Controls.OfType<NButton>().First();
                // The one dialog is answered OK, and then the wait continues until the card reads
                // "Tudo certo".
                var shown = Answering(DialogResult.OK, 1, () => Click(fix), () => dvr() != null && dvr().BadgeText == "Tudo certo");
                Assert.Equal(new[] { "Pronto" }, shown.Select(f => f.Text));
            }
            finally
            {
                try { TweakCatalog.All.First(t => t.Id == "game.dvr").Revert(); } catch { }
                Reg.Restore(Hive.HKCU, key, "GameDVR_Enabled", dvr0);
                Reg.Restore(Hive.HKCU, cap, "AppCaptureEnabled", cap0);
            }
        }

        [Fact]
        public void ProfilesShowEachProfileMarkTheActiveOneAndAskBeforeChangingAnything()
        {
            string active0 = Profiles.ActiveId;
            try
            {
                // Set before Open, so the page marks this profile as active when it builds its
                // cards.
                Profiles.ActiveId = "work";
                Open();
                var cards = All(Go<ProfilesPage>("Perfis de 1 clique")).OfType<ProfileCard>().ToList();
                // There is one card per profile, in the same order as Profiles.All.
                Assert.Equal(Profiles.All.Select(p => p.Id), cards.Select(c => c.Profile.Id));
                Assert.Equal(new[] { "work" }, cards.Where(c => c.Active).Select(c => c.Profile.Id));
                // Declining the list of changes leaves the profile and its tweaks as they were.
                int applied = TweakCatalog.All.Count(t => t.SafeIsApplied());
                // Cancelling the confirmation, titled "Ativar <name>", must leave the active
                // profile and the number of applied tweaks unchanged.
                var asked = Answering(DialogResult.Cancel, 1, () => Click(cards[0].Button));
                Assert.Equal(new[] { "Ativar " + Profiles.All[0].Name }, asked.Select(f => f.Text));
                Assert.Equal("work", Profiles.ActiveId);
                Assert.Equal(applied, TweakCatalog.All.Count(t => t.SafeIsApplied()));
            }
            finally { Profiles.ActiveId = active0; }
        }

        [Fact]
        public void CleanupMeasuresEachTargetAndCleansTheSelectedOnes()
        {
            // A 3 MiB old file in a folder under the temp path, which the "temp" target is
            // expected to measure.
            string old = OldFile(Path.Combine(Path.GetTempPath(), "classic-limpeza"), 3);
            Open();
            var page = Go<CleanPage>("Limpeza");
            var rows = All(page).OfType<CheckRow>().ToList();
            Assert.Equal(Cleaner.Targets.Select(t => t.Name), rows.Select(r => r.Title));
            var temp = rows.Single(r => ((CleanTarget)r.Item).Id == "temp");
            // Each row is disabled and reads "analisando..." while it is being measured; the wait
            // lasts until every row is done.
            Pump(() => rows.All(r => r.Enabled && r.RightText != "analisando..."));
            // 3 << 20 = 3,145,728 bytes, the size of the file created above.
            Assert.True(((CleanTarget)temp.Item).LastSize >= 3 << 20);
            Assert.Equal(Format.Bytes(((CleanTarget)temp.Item).LastSize), temp.RightText);

            // Done once the page has measured again after cleaning.
            var asked = Answering(DialogResult.OK, 2, () => Click(Button(page.Header, "Limpar selecionados")),
                () => !File.Exists(old) && temp.Enabled && temp.RightText == Format.Bytes(((CleanTarget)temp.Item).LastSize));
            // Two dialogs in order, the confirmation and then the summary; the wait also lasts
            // until the old file is gone and the temp row shows its new measured size.
            Assert.Equal(new[] { "Limpar arquivos", "Limpeza concluída" }, asked.Select(f => f.Text));
        }

        [Fact]
        public void StartupListsTheRunEntriesAndItsSwitchTurnsOneOff()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run", name = "IxsaLioTesteClassico";
            try
            {
                // A uniquely named Run value pointing at a harmless command; the finally block
                // deletes it, along with the value of the same name under StartupApproved\Run.
                Reg.Set(Hive.HKCU, run, name, "\"/bin/true\" --min");
                Open();
                var page = Go<StartupPage>("Inicialização");
                Pump(() => All(page).OfType<StartupRow>().Any());
                var items = StartupManager.List();
                var rows = All(page).OfType<StartupRow>().ToList();
                Assert.Equal(items.Count, rows.Count);
                // The rows follow the order of StartupManager.List, so an index into the list
                // picks the matching row.
                var mine = rows[items.FindIndex(i => i.Name == name)];
                Assert.True(mine.Switch.Checked);
                Assert.Contains(string.Format("{0} de {1} programas abrem com o Windows", items.Count(i => i.Enabled), items.Count), All(page).Select(c => c.Text));

                // Turning the switch off must show both in the control and in what StartupManager
                // reads back.
                Click(mine.Switch);
                Assert.False(mine.Switch.Checked);
                Assert.False(StartupManager.List().Single(i => i.Name == name).Enabled);
            }
            finally
            {
                Reg.Delete(Hive.HKCU, run, name);
                Reg.Delete(Hive.HKCU, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", name);
            }
        }

        [Fact]
        public void GameModeListsItsGamesAndSessionsAndMeasuresThePing()
        {
            Open();
            var page = Go<GameModePage>("Modo Jogo");
            var cards = All(page).OfType<ActionCard>().ToList();
            // Built-in entries are counted once per distinct name, plus every custom game.
            int games = GameMode.BuiltIn.Select(g => g.Name).Distinct().Count() + GameMode.CustomGames.Count;
            Assert.Contains(cards, c => c.Title == "Jogos reconhecidos (" + games + ")");
            var tables = All(page).OfType<InfoTable>().ToList();
            // The table shows the last eight sessions, or a single placeholder row when there are
            // none.
            var played = GameMode.History(8).Select(s => s.Game).DefaultIfEmpty("Nenhuma partida ainda");
            Assert.Equal(played, tables.Single(t => t.Header[0] == "Jogo").Rows.Select(r => r[0]));

            var ping = tables.Single(t => t.Header[0] == "Servidor");
            Click(Button(page.Header, "Testar ping"));
            // Column 5 reads "aguardando" until that target has been measured.
            Pump(() => ping.Rows.All(r => r[5] != "aguardando"), 120);
            // Each address is this machine; the TCP-only one finds no port open there.
            Assert.Equal(PingTest.Targets.Select(t => t.Name), ping.Rows.Select(r => r[0]));
            // Rows are matched to PingTest.Targets by index; every target that is not TCP-only
            // must show a time in ms in column 2.
            Assert.All(ping.Rows.Where((r, i) => !PingTest.Targets[i].TcpOnly), r => Assert.Matches(@"^\d+ ms", r[2]));
        }

        [Fact]
        public void TweakPagesListTheirCategoriesWithTheRealStateOfEachTweak()
        {
            // The tweak is applied if it was off, so the privacy page has a known checked switch;
            // it is reverted only if this test applied it.
            var ads = TweakCatalog.All.First(t => t.Id == "priv.ads");
            bool was = ads.SafeIsApplied();
            try
            {
                if (!was) ads.Apply();
                Open();
                // A build of 0 also counts as Windows 11 for the menu label, and both labels list
                // the "Windows 11" category.
                bool w11 = TweakCatalog.WindowsBuild >= 22000 || TweakCatalog.WindowsBuild == 0;
                var pages = new[]
                {
                    Tuple.Create("Desempenho e Jogos", new[] { "Desempenho", "Jogos" }), Tuple.Create("Privacidade", new[] { "Privacidade" }),
                    Tuple.Create(w11 ? "Windows 11" : "Windows 10", new[] { "Windows 11" }), Tuple.Create("Serviços", new[] { "Serviços" }),
                };
                foreach (var p in pages)
                {
                    var rows = All(Go<TweaksPage>(p.Item1)).OfType<TweakRow>().ToList();
                    // The rows follow ByCategory exactly, category after category in the order
                    // given.
                    Assert.Equal(p.Item2.SelectMany(TweakCatalog.ByCategory), rows.Select(r => r.Tweak));
                    // Switches report Busy while their state is being read; the comparison waits
                    // until none is busy.
                    Pump(() => rows.All(r => !r.Switch.Busy));
                    Assert.All(rows, r => Assert.Equal(r.Tweak.SafeIsApplied(), r.Switch.Checked));
                }
                Assert.Contains(All(Go<TweaksPage>("Privacidade")).OfType<TweakRow>(), r => r.Tweak == ads && r.Switch.Checked);
                // The mouse page puts its pinned tweaks first, then the rest of its category.
                string[] pinned = { "game.mouse", "input.usbsuspend", "input.keydelay", "game.stickykeys", "input.sens11" };
                // Expected order: the pinned ids that exist in the catalog, in pinned order, then
                // the rest of the category without them.
                Assert.Equal(pinned.Where(id => TweakCatalog.All.Any(t => t.Id == id)).Concat(TweakCatalog.ByCategory("Mouse e teclado").Select(t => t.Id).Except(pinned)),
                    All(Go<MousePage>("Mouse e teclado")).OfType<TweakRow>().Select(r => r.Tweak.Id));
            }
            finally { if (!was) ads.Revert(); }
        }

        [Fact]
        public void AppsListsTheRemovableStoreAppsAndRemovesTheChosenOne()
        {
            // Three packages are installed in the stub list; only the first two are expected as
            // removable rows.
            File.WriteAllLines(Path.Combine(_stubs, "appx.txt"), new[] { "Microsoft.BingNews", "king.com.CandyCrushSaga", "Microsoft.WindowsCalculator" });
            Open();
            var page = Go<AppsPage>("Apps inúteis");
            Pump(() => All(page).OfType<CheckRow>().Any());
            var rows = All(page).OfType<CheckRow>().ToList();
            Assert.Equal(new[] { "Microsoft.BingNews", "king.com.CandyCrushSaga" }, rows.Select(r => ((BloatApp)r.Item).Package));
            // Clicking the first row leaves only the second package chosen: after removal the file
            // still lists the first package.
            Click(rows[0]);
            var asked = Answering(DialogResult.OK, 1, () => Click(Button(page.Header, "Remover selecionados")), () => rows[1].RightText == "Removido");
            Assert.Equal(new[] { "Remover apps" }, asked.Select(f => f.Text));
            Assert.Equal(new[] { "Microsoft.BingNews", "Microsoft.WindowsCalculator" }, File.ReadAllLines(Path.Combine(_stubs, "appx.txt")));
        }

        [Fact]
        public void InformationPagesShowWhatWindowsReports()
        {
            const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\IxsaLioTesteClassico";
            // One pipe-separated disk line: name, kind, status, size in bytes, temperature and
            // wear, which the page shows as "Atenção" plus a summary line.
            File.WriteAllLines(Path.Combine(_stubs, "disks.txt"), new[] { "Disco de Teste|SSD|Warning|500107862016|48|85" });
            try
            {
                // An uninstall entry under HKCU; EstimatedSize 2048 is shown as 2048 * 1024 bytes.
                using (var k = Registry.CurrentUser.CreateSubKey(uninstall))
                {
                    k.SetValue("DisplayName", "Programa de Teste"); k.SetValue("UninstallString", "/bin/true");
                    k.SetValue("Publisher", "Cylelix Testes"); k.SetValue("EstimatedSize", 2048, RegistryValueKind.DWord);
                }
                Open();
                var health = Go<HealthPage>("Saúde do PC");
                Pump(() => All(health).OfType<ListRow>().Any(r => r.Title == "Disco de Teste"));
                var disk = All(health).OfType<ListRow>().Single(r => r.Title == "Disco de Teste");
                Assert.Equal("Atenção", disk.RightText);
                Assert.Equal("SSD · " + Format.Bytes(500107862016) + " · 48 °C · desgaste 85%", disk.Sub);

                var security = Go<SecurityPage>("Segurança do PC");
                var checks = PcSecurity.RunAll();
                // The wait lasts until there is one card per check; titles are compared sorted, so
                // their order does not matter.
                Pump(() => All(security).OfType<ActionCard>().Count() == checks.Count);
                Assert.Equal(checks.Select(c => c.Title).OrderBy(t => t), All(security).OfType<ActionCard>().Select(c => c.Title).OrderBy(t => t));

                var gpu = All(Go<GpuPage>("Comparar placas")).OfType<GpuRanking>().Single();
                Assert.Equal(new[] { "GeForce RTX 4060", "GeForce RTX 4070 Super" }, new[] { gpu.A.Name, gpu.B.Name });
                // Windows may name a card without the memory size that its table entry carries.
                Assert.Equal("GeForce GTX 1060 6GB", GpuData.Match("NVIDIA GeForce GTX 1060").Name);

                var programs = Go<ProgramsPage>("Programas instalados");
                Pump(() => All(programs).OfType<ListRow>().Any(r => r.Title == "Programa de Teste"));
                Assert.Equal(Format.Bytes(2048 * 1024), All(programs).OfType<ListRow>().Single(r => r.Title == "Programa de Teste").RightText);

                var licence = All(Go<LicensePage>("Licença")).OfType<InfoTable>().Single().Rows;
                // Rows 0, 1 and 5 of the licence table hold the status, the customer and this
                // machine's id in column 1.
                Assert.Equal(new[] { "Ativada", "Teste", MachineId.Current }, new[] { licence[0][1], licence[1][1], licence[5][1] });
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(uninstall, false); }
        }

        [Fact]
        public void DiskAnalyzerShowsTheDrivesAndWhatFillsAChosenFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "classic-disco-" + Guid.NewGuid().ToString("N"));
            OldFile(Path.Combine(root, "jogos"), 5);
            OldFile(Path.Combine(root, "fotos"), 1);
            try
            {
                Open();
                var page = Go<DiskPage>("Analisador de disco");
                Assert.Single(All(page).OfType<DriveBars>());
                // The folder as the "Escolher pasta" dialog hands it over.
                typeof(DiskPage).GetMethod("Scan", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(page, new object[] { root });
                Pump(() => All(page).OfType<ActionCard>().Any(c => c.Title == root));
                // 5 MiB + 1 MiB = 6 << 20 = 6,291,456 bytes in two files.
                Assert.StartsWith(Format.Bytes(6 << 20) + " · 2 arquivos", All(page).OfType<ActionCard>().Single(c => c.Title == root).Body);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void UpdatesListTheOutdatedProgramsAndUpgradeTheChosenOnes()
        {
            string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            try
            {
                // XDG_DATA_HOME points into the stubs folder while install-winget runs and the
                // page works; the finally block restores the old value.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_stubs, "dados"));
                Process.Start(new ProcessStartInfo("install-winget") { UseShellExecute = false }).WaitForExit();
                // Tab-separated name, id, installed version and available version; the second line
                // has equal versions, so a single row is expected.
                File.WriteAllLines(Path.Combine(_stubs, "winget.txt"), new[] { "Editor de Teste\tTeste.Editor\t1.0\t2.0", "Leitor\tTeste.Leitor\t3.1\t3.1" });
                Open();
                var page = Go<UpdatesPage>("Atualizar programas");
                Pump(() => All(page).OfType<CheckRow>().Any());
                var row = All(page).OfType<CheckRow>().Single();
                Assert.Equal(new[] { "Editor de Teste", "2.0" }, new[] { row.Title, row.RightText });
                var asked = Answering(DialogResult.OK, 1, () => Click(Button(page.Header, "Atualizar selecionados")), () => row.RightText == "atualizado ✓");
                Assert.Equal(new[] { "Atualizar programas" }, asked.Select(f => f.Text));
                // After the upgrade, the first line records version 2.0 as installed.
                Assert.StartsWith("Editor de Teste\tTeste.Editor\t2.0", File.ReadAllLines(Path.Combine(_stubs, "winget.txt"))[0]);
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg); }
        }

        [Fact]
        public void RepairCreatesARestorePointOnRequest()
        {
            Open();
            var page = Go<ToolsPage>("Reparo e segurança");
            var console = All(page).OfType<LogBox>().Single();
            var told = Answering(DialogResult.OK, 1, () => Click(Button(page, "Criar agora")));
            Assert.Equal(new[] { "Pronto" }, told.Select(f => f.Text));
            Assert.Contains("Ponto de restauração criado.", console.Box.Lines);
            // The stub file holds a single line, ending with a tab and the point's description.
            Assert.EndsWith("\tIxsaLio - ponto manual", File.ReadAllLines(Path.Combine(_stubs, "restorepoints.txt")).Single());
        }

        [Fact]
        public void HelpOpensItsAnswersTheTermsAndTheTour()
        {
            Open();
            var page = Go<HelpPage>("Ajuda");
            var faq = All(page).OfType<FaqRow>().First();
            // An opened FAQ row grows taller; its height before the click is the baseline.
            int closed = faq.Height;
            Click(faq);
            Pump(() => faq.Height > closed);
            // Both windows are cancelled; only their types are checked.
            var terms = Answering(DialogResult.Cancel, 1, () => Click(Button(page, "Termos de Uso")));
            var tour = Answering(DialogResult.Cancel, 1, () => Click(Button(page, "Ver o tour de novo")));
            Assert.IsType<LegalForm>(terms.Single());
            Assert.IsType<TourForm>(tour.Single());
        }

        [Fact]
        public void SettingsOpenOnTheChosenTabAndKeepWhatIsChosenThere()
        {
            string anim0 = Anim.SettingValue, style0 = Themes.StyleId, name0 = Account.SavedName;
            string nameFile = Path.Combine(Brand.DataDir, "conta.nome");
            try
            {
                Open();
                // The sidebar's gear opens the settings on the appearance tab.
                var bar = All(_form).OfType<Sidebar>().Single();
                // The point must fall on the gear drawn in the sidebar's bottom area; the X and Y
                // offsets depend on that layout.
                var gear = new Point(bar.Width - 38, Math.Max(bar.Height - 72, bar.NavBottom + 12) + 28);
                var args = new MouseEventArgs(MouseButtons.Left, 1, gear.X, gear.Y, 0);
                // The move comes first, so the sidebar knows the pointer is over the gear when the
                // click arrives.
                typeof(Control).GetMethod("OnMouseMove", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(bar, new object[] { args });
                bool lookTab = false;
                var opened = Answering(DialogResult.Cancel, 1, () => typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(bar, new object[] { args }),
                    look: f => lookTab = Button(f, "Aparência").Kind == ButtonKind.Primary);
                // The look callback records whether the Aparência tab button was Primary while the
                // dialog was open.
                Assert.IsType<SettingsForm>(opened.Single());
                Assert.True(lookTab);

                // A separate settings window, shown without a modal loop, so the clicks below
                // return at once.
                using (var s = new SettingsForm())
                {
                    s.Show();
                    Click(Button(s, "Animações"));
                    Click(All(s).OfType<CheckRow>().Single(r => r.Title == "Desligadas"));
                    Assert.Equal("desligadas", Anim.SettingValue);
                    Click(Button(s, "Aparência"));
                    Click(Button(s, "Sóbrio"));
                    Assert.Equal("sobrio", Themes.StyleId);
                    Click(Button(s, "Minha conta"));
                    All(s).OfType<NField>().Single().Text = "Teste Clássico";
                    Click(Button(s, "Salvar"));
                    Pump(() => Account.SavedName == "Teste Clássico");
                    // Only the tab chosen last, Minha conta, is drawn as Primary.
                    Assert.Equal(new[] { true, false, false }, new[] { "Minha conta", "Aparência", "Animações" }.Select(t => Button(s, t).Kind == ButtonKind.Primary));
                }
            }
            finally
            {
                Anim.SetMode(anim0);
                Themes.SetStyle(style0);
                // When there was no saved name before, the file is deleted instead of saving one.
                if (name0 == null) File.Delete(nameFile); else Account.SaveProfile(name0, null, false);
            }
        }

        static ToolStripMenuItem TrayItem(MainForm f, string text)
        {
            // The tray's context menu is read from its private _menu field.
            var menu = (ContextMenuStrip)typeof(TrayIcon).GetField("_menu", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f.Tray);
            return menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
        }

        [Fact]
        public void TrayMenuSwitchesGameModeAlertsAndStartingWithWindows()
        {
            bool auto0 = GameMode.AutoEnabled, alerts0 = TrayIcon.Alerts;
            try
            {
                Open();
                // AutoStartOn stays null until the tray has read the start-up state, and the menu
                // check marks depend on it.
                Pump(() => _form.Tray.AutoStartOn != null);
                foreach (var item in new[] { "Modo Jogo automático", "Avisos" }.Select(t => TrayItem(_form, t)))
                {
                    bool before = item.Checked;
                    item.PerformClick();
                    Assert.Equal(!before, item.Checked);
                }
                // Both toggles must be stored in the static settings, not just shown on the items.
                Assert.Equal(new[] { !auto0, !alerts0 }, new[] { GameMode.AutoEnabled, TrayIcon.Alerts });

                var start = TrayItem(_form, "Iniciar com o Windows");
                // Starting with Windows is expected to be off in this environment before the
                // click.
                Assert.False(start.Checked);
                start.PerformClick();
                // The check mark changes only after the setting has been applied, so each click is
                // followed by a wait.
                Pump(() => start.Checked);
                Assert.True(AutoStart.IsEnabled);
                start.PerformClick();
                Pump(() => !start.Checked);
                Assert.False(AutoStart.IsEnabled);
            }
            finally { GameMode.AutoEnabled = auto0; TrayIcon.Alerts = alerts0; }
        }

        [Fact]
        public void TrayMenuCleansOpensThePingPageAndQuits()
        {
            string old = OldFile(Path.Combine(Path.GetTempPath(), "classic-bandeja"), 1);
            Open();
            // Quick cleanup must remove the 1 MiB old file created above.
            TrayItem(_form, "Limpeza rápida").PerformClick();
            Pump(() => !File.Exists(old));

            // The first time the window shows, the tour opens over it; it is closed like any dialog.
            // Showing also checks for updates 3 s later: the stand-in stays up for it.
            var sw = Stopwatch.StartNew();
            // With windows = 0, the call returns once the form is visible and more than 6 s have
            // passed; if the tour opens meanwhile, it is cancelled.
            Answering(DialogResult.Cancel, 0, () => TrayItem(_form, "Testar ping dos jogos").PerformClick(), () => _form.Visible && sw.ElapsedMilliseconds > 6000);
            Assert.IsType<GameModePage>(All(_form).OfType<Page>().First());

            TrayItem(_form, "Sair").PerformClick();
            // "Sair" disposes the form, so Dispose then skips ExitApp.
            Assert.True(_form.IsDisposed);
        }
    }
}
