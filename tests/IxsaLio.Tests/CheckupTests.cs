/*
 * Three xUnit tests run the core checks against the real registry, the settings store and the data
 * files. Each saves the state it touches first and puts it back in a finally block. The first
 * forces Game Bar recording on and a pending restart, runs GamerCheck.RunAll, and checks the shape
 * of the results. It then runs each fixable warning's Fix and runs the check again to see those
 * items turn Ok. The second checks that CylelixScore keeps only a higher total as the saved best
 * and that the saved form reads back unchanged. The third appends tagged rows, compares
 * WeeklyReport.Build against a baseline taken before, and walks Due through MarkShown and Enabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Cylelix.Core;
using Microsoft.Win32;
using Xunit;

namespace IxsaLio.Tests
{
    public class CheckupTests
    {
        /// <summary>
        /// DvrPolicy is never written here; the finally block deletes it when it did not exist
        /// before the test, which also removes anything the fixes wrote under it.
        /// </summary>
        const string GameConfig = @"System\GameConfigStore", Capture = @"Software\Microsoft\Windows\CurrentVersion\GameDVR",
            RebootKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired",
            DvrPolicy = @"SOFTWARE\Policies\Microsoft\Windows\GameDVR";

        [Fact]
        public void CheckupResultsSayWhatTheySawAndTheirFixesFixIt()
        {
            // Values are kept in serialized form so that Reg.Restore can put each one back, or
            // remove it if it was absent.
            string dvr0 = Reg.Serialize(Hive.HKCU, GameConfig, "GameDVR_Enabled"), cap0 = Reg.Serialize(Hive.HKCU, Capture, "AppCaptureEnabled");
            // The HKLM keys are tracked only by whether they exist. The finally block deletes a
            // whole subtree if it was absent before and leaves it alone otherwise.
            bool hadReboot = Reg.KeyExists(Hive.HKLM, RebootKey), hadPolicy = Reg.KeyExists(Hive.HKLM, DvrPolicy);
            try
            {
                // Game Bar recording on and a Windows Update waiting for a restart.
                Reg.Set(Hive.HKCU, GameConfig, "GameDVR_Enabled", 1, RegistryValueKind.DWord);
                Reg.Set(Hive.HKCU, Capture, "AppCaptureEnabled", 1, RegistryValueKind.DWord);
                // A test value is written so the RebootKey key exists; the asserts below expect
                // the reiniciar item to report Warn because of it.
                Reg.Set(Hive.HKLM, RebootKey, "IxsaLioTests", 1, RegistryValueKind.DWord);

                var steps = new List<string>();
                // steps.Add is the progress callback, so each reported step adds one entry.
                var results = GamerCheck.RunAll(steps.Add);
                // There must be at least one progress report per result.
                Assert.True(steps.Count >= results.Count);
                Assert.All(results, r =>
                {
                    Assert.False(string.IsNullOrWhiteSpace(r.Title));
                    Assert.False(string.IsNullOrWhiteSpace(r.Summary));
                    Assert.False(string.IsNullOrWhiteSpace(r.Glyph));
                    Assert.True(Enum.IsDefined(typeof(CheckStatus), r.Status));
                    // Any result that offers a Fix must also carry the text for its button.
                    if (r.Fix != null) Assert.False(string.IsNullOrWhiteSpace(r.FixText));
                });
                // The web look finds an item to fix by its title.
                Assert.Equal(results.Count, results.Select(r => r.Title).Distinct().Count());
                // Readings Mono cannot make (monitor, WMI) are told as such, not passed as fine.
                foreach (string id in new[] { "hz", "gpu", "driver", "ram", "pentes" })
                    Assert.Equal(CheckStatus.Info, results.Single(r => r.Id == id).Status);

                var reboot = results.Single(r => r.Id == "reiniciar");
                Assert.Equal(CheckStatus.Warn, reboot.Status);
                // The restart item's Fix returns the marker string "@reiniciar" and does not
                // restart anything.
                Assert.Equal("@reiniciar", reboot.Fix());

                // Status >= Warn relies on the order of the CheckStatus values. The reiniciar and
                // disco items are left out of the fix-and-recheck loop below.
                var fixable = results.Where(r => r.Fix != null && r.Status >= CheckStatus.Warn && r.Id != "reiniciar" && r.Id != "disco").ToList();
                Assert.Contains(fixable, r => r.Id == "dvr");
                // Each fix must report a non-empty message.
                foreach (var r in fixable) Assert.False(string.IsNullOrWhiteSpace(r.Fix()));
                var again = GamerCheck.RunAll(null);
                // The second run passes a null callback; every item fixed above, dvr included,
                // must now read Ok.
                foreach (var r in fixable) Assert.Equal(CheckStatus.Ok, again.Single(x => x.Id == r.Id).Status);
            }
            finally
            {
                // The tweak is reverted first and its errors are ignored; the raw restores that
                // follow then have the last word.
                try { TweakCatalog.All.First(t => t.Id == "game.dvr").Revert(); } catch { }
                Reg.Restore(Hive.HKCU, GameConfig, "GameDVR_Enabled", dvr0);
                Reg.Restore(Hive.HKCU, Capture, "AppCaptureEnabled", cap0);
                using (var lm = Reg.Root(Hive.HKLM))
                {
                    // Passing false makes the delete a no-op when the key is not there.
                    if (!hadReboot) lm.DeleteSubKeyTree(RebootKey, false);
                    if (!hadPolicy) lm.DeleteSubKeyTree(DvrPolicy, false);
                }
            }
        }

        [Fact]
        public void ScoreKeepsOnlyTheBestResultAndReadsItBack()
        {
            // The saved best is kept so the finally block can write it back.
            string saved = Settings.Get("score.melhor");
            try
            {
                // Emptying the best makes the run below the best result, so it must be saved.
                Settings.Set("score.melhor", "");
                var r = CylelixScore.Run(null);
                // Run stores the very instance it returns as Last.
                Assert.Same(r, CylelixScore.Last);
                Assert.True(r.Single > 0 && r.Multi > 0 && r.Ram > 0 && r.Total > 0);
                // Every field of the run must come back through the saved string and Load.
                var best = ScoreResult.Load(Settings.Get("score.melhor"));
                Assert.Equal(new object[] { r.Total, r.Single, r.Multi, r.Gpu, r.Ram, r.Disk, r.Opt, r.RamGb, r.When, r.CpuName, r.GpuName, r.DiskKind },
                             new object[] { best.Total, best.Single, best.Multi, best.Gpu, best.Ram, best.Disk, best.Opt, best.RamGb, best.When, best.CpuName, best.GpuName, best.DiskKind });

                // A total one lower is not kept: the CPU name read back is still the run's.
                new ScoreResult { Total = r.Total - 1, CpuName = "pior" }.KeepIfBest();
                Assert.Equal(r.CpuName, ScoreResult.Load(Settings.Get("score.melhor")).CpuName);
                // A total one higher replaces the best. The "|" in the CPU name comes back as a
                // space, and RamGb 15.9 comes back as 15.9.
                new ScoreResult { Total = r.Total + 1, CpuName = "A|B", RamGb = 15.9 }.KeepIfBest();
                best = ScoreResult.Load(Settings.Get("score.melhor"));
                Assert.Equal(new object[] { r.Total + 1, "A B", 15.9 }, new object[] { best.Total, best.CpuName, best.RamGb });
                // Load returns null for text that is not in the saved format.
                Assert.Null(ScoreResult.Load("nota antiga"));

                // The ranking never shows the e-mail nor the full name.
                Assert.Equal("Ana S.", CylelixScore.PublicName("Ana Maria Souza"));
                // From an e-mail address, the part before the first dot is kept, followed by the
                // initial of the next part.
                Assert.Equal("ana S.", CylelixScore.PublicName("ana.souza@exemplo.com"));
            }
            finally { Settings.Set("score.melhor", saved); }
        }

        [Fact]
        public void WeeklyReportCoversTheLastSevenDaysAndIsDueOnceAWeek()
        {
            // A fresh tag marks every row this test adds, so the session rows can be found and
            // removed afterwards.
            string tag = Guid.NewGuid().ToString("N"), game = "Jogo " + tag;
            string sessions = Path.Combine(Brand.DataDir, "modojogo.csv"), history = Path.Combine(Brand.DataDir, "historico.csv");
            string on = Settings.Get("relatorio.semanal"), seen = Settings.Get("relatorio.visto");
            try
            {
                // The baseline is needed because the files may already hold rows, so the asserts
                // compare differences.
                var before = WeeklyReport.Build();
                var now = DateTime.Now;
                // One tab-separated session row: a start time, an end five hours later (300
                // minutes), the game name, and the fps values fps, fps/2 and fps*2 among fixed
                // fields.
                Func<DateTime, int, string> session = (start, fps) => string.Join("\t", start.ToString("o", CultureInfo.InvariantCulture),
                    start.AddHours(5).ToString("o", CultureInfo.InvariantCulture), game, "jogo", 0, 0, 0, fps, fps / 2, fps * 2, 3, 0, 0, 0, 0, "outro", "", 0, 0, 0) + "\r\n";
                // The row from ten days ago falls outside the week, so only two sessions (600
                // minutes) count, and the best fps lies between 321 and 998, excluding 999.
                File.AppendAllText(sessions, session(now.AddDays(-10), 999) + session(now.AddDays(-3), 321) + session(now.AddDays(-2), 300));
                // A cleanup of 700000000 bytes dated ten days ago, which must not count; only the
                // 300000000 added just below falls within the week.
                File.AppendAllText(history, string.Join("\t", now.AddDays(-10).ToString("o", CultureInfo.InvariantCulture), "clean", tag, "Limpeza", "700000000") + "\r\n");
                History.Add("clean", tag, "Limpeza", "300000000");
                History.Add("tweak-on", tag, "Ajuste");

                var d = WeeklyReport.Build();
                // The week is today plus the six days before it.
                Assert.Equal(DateTime.Today.AddDays(-6), d.From);
                Assert.True(d.Sessions - before.Sessions >= 2);
                Assert.True(d.GameMinutes - before.GameMinutes >= 600);
                Assert.Equal(game, d.TopGame);
                Assert.InRange(d.BestFps, 321, 998);
                Assert.InRange(d.FreedWeek - before.FreedWeek, 300000000L, 699999999L);
                Assert.True(d.Changes > before.Changes);
                Assert.All(d.Tips, t => Assert.True(t.Length == 3 && t[0].Length > 0 && t[1].Length > 0));
                Assert.Contains("partidas", WeeklyReport.Summary(d));

                WeeklyReport.Enabled = true;
                // A last-seen date seven days ago makes the report due.
                Settings.Set("relatorio.visto", DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd"));
                Assert.True(WeeklyReport.Due());
                // MarkShown records that the report was shown, after which it is no longer due.
                WeeklyReport.MarkShown();
                Assert.False(WeeklyReport.Due());
                Settings.Set("relatorio.visto", DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd"));
                WeeklyReport.Enabled = false;
                // With the report off it is not due, even seven days after it was last seen.
                Assert.False(WeeklyReport.Due());
            }
            finally
            {
                // If the setting was unset before the test, "1" is written back.
                Settings.Set("relatorio.semanal", on ?? "1");
                Settings.Set("relatorio.visto", seen);
                // Only the session rows carrying the tag are removed; every other line of the file
                // is kept.
                if (File.Exists(sessions)) File.WriteAllLines(sessions, File.ReadAllLines(sessions).Where(l => !l.Contains(tag)));
            }
        }
    }
}
