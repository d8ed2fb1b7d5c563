/*
 * Tests the jobs that start Windows tools, with the programs first on the PATH reading and writing
 * plain list files in a folder named by IXSALIO_STUBS. xUnit builds a new instance for each test.
 * The constructor creates a unique folder, points the variable at it and installs a WinForms
 * context, and Dispose undoes all three. Put seeds a list, Get reads one back, and Calls reads
 * calls.log, which records each command run in order. The collection attribute keeps these tests
 * from running in parallel with others in the "backup.dat" collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
    /// The jobs that start Windows tools, run against the stand-ins of stubs/bin (first on the PATH),
    /// each test with a stand-in folder of its own (IXSALIO_STUBS).
    /// </summary>
    [Collection("backup.dat")]
    public class ToolsTests : IDisposable
    {
        /// <summary>
        /// A unique folder for each test instance, so lists never leak between tests.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "stubs-" + Guid.NewGuid().ToString("N"));
        readonly SynchronizationContext _prev = SynchronizationContext.Current;

        public ToolsTests()
        {
            Directory.CreateDirectory(_dir);
            // Set before any tool starts, since the tools find their lists through this variable.
            Environment.SetEnvironmentVariable("IXSALIO_STUBS", _dir);
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        public void Dispose()
        {
            SynchronizationContext.SetSynchronizationContext(_prev);
            Environment.SetEnvironmentVariable("IXSALIO_STUBS", null);
            // The recursive delete removes every list the tools wrote.
            Directory.Delete(_dir, true);
        }

        void Put(string list, params string[] lines) { File.WriteAllLines(Path.Combine(_dir, list), lines); }
        string[] Get(string list) { return File.ReadAllLines(Path.Combine(_dir, list)); }
        string[] Calls() { return Get("calls.log"); }

        [Fact]
        public void RemovingABloatAppTakesItOffTheInstalledPackages()
        {
            // Of the three installed packages, Scan reports only the first two.
            Put("appx.txt", "Microsoft.BingNews", "king.com.CandyCrushSaga", "Microsoft.WindowsCalculator");
            var found = AppxManager.Scan();
            Assert.Equal(new[] { "Microsoft.BingNews", "king.com.CandyCrushSaga" }, found.Select(a => a.Package));
            // Removing the second found package deletes its line from appx.txt and keeps the rest
            // in order.
            Assert.True(AppxManager.Remove(found[1]));
            Assert.Equal(new[] { "Microsoft.BingNews", "Microsoft.WindowsCalculator" }, Get("appx.txt"));
            Assert.Equal(new[] { "Microsoft.BingNews" }, AppxManager.Scan().Select(a => a.Package));
        }

        [Fact]
        public void DiskHealthIsReadFromThePhysicalDisks()
        {
            // The second disk gives its type and status as numbers, a temperature of 0 and no wear
            // value.
            Put("disks.txt", "Samsung SSD 980|SSD|Healthy|1000204886016|41|3", "ST2000DM008|3|2|2000398934016|0|");
            var d = Health.Disks();
            // The numeric type and status come back as the names shown, and the zero temperature
            // comes back blank.
            Assert.Equal(new[] { "Samsung SSD 980|SSD|Saudável|1000204886016|41|3", "ST2000DM008|HD|Com defeito|2000398934016||" },
                d.Select(x => string.Join("|", x.Name, x.Type, x.Status, x.Size, x.Temperature, x.Wear)));
        }

        [Fact]
        public void CreatingARestorePointAddsOneAndPutsTheFrequencyBack()
        {
            const string key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";
            // Create may change this value while it works; the test requires it back exactly as
            // before.
            string before = Reg.Serialize(Hive.HKLM, key, "SystemRestorePointCreationFrequency");
            Assert.True(RestorePoint.Create("IxsaLio - teste", out string err), err);
            // restorepoints.txt must hold a single line ending in a tab and the description given.
            Assert.EndsWith("\tIxsaLio - teste", Get("restorepoints.txt").Single());
            Assert.Equal(before, Reg.Serialize(Hive.HKLM, key, "SystemRestorePointCreationFrequency"));
        }

        [Fact]
        public void TheWeeklyCleanTaskTurnsOnAndOff()
        {
            // The path given becomes the task's Command, with --auto-clean as its Arguments.
            AutoClean.Enable("/opt/IxsaLio/IxsaLio.exe");
            Assert.True(AutoClean.IsEnabled);
            // The task definition is written under tasks/IxsaLio in this test's folder.
            string xml = File.ReadAllText(Path.Combine(_dir, "tasks", "IxsaLio", "Limpeza automatica.xml"));
            Assert.Contains("<Command>/opt/IxsaLio/IxsaLio.exe</Command>", xml);
            Assert.Contains("<Arguments>--auto-clean</Arguments>", xml);
            AutoClean.Disable();
            Assert.False(AutoClean.IsEnabled);
        }

        [Fact]
        public void StartWithWindowsTurnsOnAndOff()
        {
            AutoStart.Enable("/opt/IxsaLio/IxsaLio.exe");
            Assert.True(AutoStart.IsEnabled);
            // The start-up task runs the program with --bandeja.
            Assert.Contains("<Arguments>--bandeja</Arguments>", File.ReadAllText(Path.Combine(_dir, "tasks", "IxsaLio", "Iniciar com o Windows.xml")));
            AutoStart.Disable();
            Assert.False(AutoStart.IsEnabled);
        }

        [Fact]
        public void AProgramIsListedWithItsUpdateAndUpgraded()
        {
            // winget is looked for under LocalApplicationData, which Mono takes from XDG_DATA_HOME.
            string data = Path.Combine(_dir, "data"), was = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // Redirected so winget is looked for inside this test's folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try
            {
                // Runs install-winget and waits for it, so winget is in place before List runs.
                using (var p = Process.Start(new ProcessStartInfo("install-winget") { UseShellExecute = false })) p.WaitForExit();
                // The third program's version equals the available one, so it is left out; a
                // version of "Unknown" is still listed.
                Put("winget.txt", "Mozilla Firefox\tMozilla.Firefox\t128.0\t131.0.2", "Discord\tDiscord.Discord\tUnknown\t1.0.9164",
                    "VLC media player\tVideoLAN.VLC\t3.0.21\t3.0.21");
                var list = AppUpdater.List();
                Assert.Equal(new[] { "Mozilla Firefox|Mozilla.Firefox|128.0|131.0.2|winget", "Discord|Discord.Discord|Unknown|1.0.9164|winget" },
                    list.Select(u => string.Join("|", u.Name, u.Id, u.Version, u.Available, u.Source)));
                // Upgrading the first entry removes it from the next list.
                Assert.True(AppUpdater.Upgrade(list[0], null));
                Assert.Equal(new[] { "Discord.Discord" }, AppUpdater.List().Select(u => u.Id));
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", was); }
        }

        [Fact]
        public void SfcAndDismRunFromTheToolsPage()
        {
            using (var page = new ToolsPage())
            {
                // Creating the control builds the page's controls, so buttons can be clicked
                // without showing a window.
                page.CreateControl();
                var box = All(page).OfType<LogBox>().Single().Box;
                Click(All(page).OfType<NButton>().Single(b => b.Text == "Executar SFC"));
                // Waits with Pump, with a limit of 20, until the log shows that SFC finished.
                Pump(() => box.Text.Contains("Concluído com sucesso."), 20);
                // sfc writes UTF-16, which the page reads as such.
                Assert.Contains("Verificação 100% concluída.", box.Text);
                Click(All(page).OfType<NButton>().Single(b => b.Text == "Executar DISM"));
                // DISM adds the second success line to the same log.
                Pump(() => box.Lines.Count(l => l == "Concluído com sucesso.") == 2, 20);
                Assert.Contains("[=========================100.0%]", box.Lines);
            }
            // calls.log must show both tools with their arguments, in the order they ran.
            Assert.Equal(new[] { "sfc.exe /scannow", "dism.exe /Online /Cleanup-Image /RestoreHealth" }, Calls());
        }

        [Fact]
        public void UninstallingAListedProgramHandsItsUninstallLineToCmd()
        {
            string id = "IxsaLioTeste-" + Guid.NewGuid().ToString("N"), key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + id;
            Reg.Set(Hive.HKCU, key, "DisplayName", id);
            Reg.Set(Hive.HKCU, key, "Publisher", "Cylelix Teste");
            // A quoted path holding an environment variable, followed by a switch.
            Reg.Set(Hive.HKCU, key, "UninstallString", "\"%IXSALIO_STUBS%/Teste/unins000.exe\" /SILENT");
            Reg.Set(Hive.HKCU, key, "EstimatedSize", 2048, RegistryValueKind.DWord);
            try
            {
                var p = Health.InstalledPrograms().Single(x => x.Name == id);
                // The DWord EstimatedSize of 2048 is read back as the long SizeKb.
                Assert.Equal(new object[] { "Cylelix Teste", 2048L }, new object[] { p.Publisher, p.SizeKb });
                Health.Uninstall(p);
                // Uninstall hands the line to cmd.exe /c with the variable expanded and the quotes
                // gone.
                Assert.Equal("cmd.exe /c " + _dir + "/Teste/unins000.exe /SILENT", Calls().Single());
            }
            finally { using (var k = Reg.Root(Hive.HKCU)) k.DeleteSubKeyTree(key, false); }
        }

        [Fact]
        public void MaximumPerformancePlanAppliesAndRevertsAgainstItsCheck()
        {
            const string balanced = "381b4222-f694-41f0-9685-ff5bb260df2e";
            // Drops any backup left by an earlier run, so the tweak starts out not applied.
            Backup.Remove(PowerPlan.BackupKey);
            var t = PowerPlan.CreateTweak();
            Assert.False(t.IsApplied());
            t.Apply();
            Assert.True(t.IsApplied());
            // A second apply reuses the copy of the hidden plan.
            t.Apply();
            // Only one plan copy is made across both applies.
            Assert.Single(Calls(), l => l.StartsWith("powercfg.exe /duplicatescheme"));
            // The active plan's line in plans.txt ends with the name of the new plan.
            Assert.EndsWith("\tDesempenho Máximo", Get("plans.txt").Single(l => l.StartsWith(Get("active.txt")[0])));
            t.Revert();
            Assert.False(t.IsApplied());
            // Reverting makes the plan in the constant named balanced active again and drops the
            // backup.
            Assert.Equal(balanced, Get("active.txt")[0]);
            Assert.False(Backup.TryGet(PowerPlan.BackupKey, out _));
        }

        [Fact]
        public void HibernationTurnsOffAndBackOnAgainstItsCheck()
        {
            const string path = @"SYSTEM\CurrentControlSet\Control\Power";
            string before = Reg.Serialize(Hive.HKLM, path, "HibernateEnabled");
            // The value and its backup are removed first, so the tweak starts from a missing
            // value.
            Reg.Delete(Hive.HKLM, path, "HibernateEnabled");
            Backup.Remove(@"reg:HKLM\" + path + "|HibernateEnabled");
            try
            {
                var t = Hibernation.CreateTweak();
                t.Apply();
                Assert.True(t.IsApplied());
                // hibernate.txt records the last state set: "off" after apply, "on" after revert.
                Assert.Equal("off", Get("hibernate.txt").Single());
                t.Revert();
                Assert.False(t.IsApplied());
                Assert.Equal("on", Get("hibernate.txt").Single());
            }
            finally { Reg.Restore(Hive.HKLM, path, "HibernateEnabled", before); }
        }
    }
}
