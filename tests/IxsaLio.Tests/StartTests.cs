/*
 * Covers start-up: the licence gate, the licence screen, the command-line automatic clean and the
 * splash intro. A forged key built for this machine drives every invalid-licence case.
 * WithSavedKey puts it in place and afterwards restores whatever key was saved before, or none.
 * The screen's server routes run against the local test server under a WinForms synchronization
 * context, pumped by hand so their awaits can resume on this thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cylelix;
using Cylelix.Core;
using Cylelix.UI;
using Xunit;

namespace IxsaLio.Tests
{
    // The saved key lives in the shared Brand.DataDir: each test puts back what it found.
    // The screen's server routes (e-mail, trial, coupon, account) are tested with the stand-in server.
    public class StartTests
    {
        // Well formed and made for this PC, but not signed by the vendor.
        static string Forged()
        {
            // A 14-byte payload: byte 0 is set to 1, bytes 1 to 10 are the machine id bytes, and
            // the last three stay zero; 64 zero bytes follow before base32 encoding and the "NVX"
            // prefix.
            var payload = new byte[14];
            payload[0] = 1;
            Array.Copy(License.MachineIdBytes(MachineId.Current), 0, payload, 1, 10);
            return "NVX" + License.ToBase32(payload.Concat(new byte[64]).ToArray());
        }

        static void WithSavedKey(string key, Action test)
        {
            // The key found before the test; null means none was saved, so it is cleared again
            // rather than saved back.
            string old = MachineId.SavedKey;
            // The test runs only after its key is in place, and the finally block restores the old
            // one even when the test throws.
            try { if (key == null) MachineId.ClearKey(); else MachineId.SaveKey(key); test(); }
            finally { if (old == null) MachineId.ClearKey(); else MachineId.SaveKey(old); }
        }

        [Fact]
        public void AutoCleanWithoutAValidLicenceReturns2AndDeletesNothing()
        {
            // A fresh working folder with its own tmp subfolder, deleted recursively at the end.
            string dir = Path.Combine(Path.GetTempPath(), "start-" + Guid.NewGuid().ToString("N")), tmp = Path.Combine(dir, "tmp");
            Directory.CreateDirectory(tmp);
            string junk = Path.Combine(tmp, "velho.tmp");
            File.WriteAllText(junk, "lixo");
            // The file is back-dated three days, so its age would not spare it if a clean did run.
            File.SetLastWriteTimeUtc(junk, DateTime.UtcNow.AddDays(-3));
            try
            {
                WithSavedKey(Forged(), () =>
                {
                    // Runs the assembly that holds AutoClean as a separate mono process with
                    // --auto-clean, in the test folder.
                    var psi = new ProcessStartInfo("mono", "\"" + typeof(AutoClean).Assembly.Location + "\" --auto-clean") { UseShellExecute = false, WorkingDirectory = dir };
                    // TMPDIR sets the temp folder Mono reports, so any clean would reach only this
                    // test's junk.
                    psi.EnvironmentVariables["TMPDIR"] = tmp;
                    using (var p = Process.Start(psi))
                    {
                        // Waits up to two minutes; exit code 2 is the result expected when no
                        // valid licence is found.
                        Assert.True(p.WaitForExit(120000));
                        Assert.Equal(2, p.ExitCode);
                    }
                    // The old file is still there, so the refused run deleted nothing.
                    Assert.True(File.Exists(junk));
                });
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void GateSendsAnInvalidSavedKeyToTheLicenceScreenWithItsReason()
        {
            WithSavedKey(Forged(), () =>
            {
                // GateBehindSplash returns the licence check result that the licence screen is
                // then built from.
                var lic = Program.GateBehindSplash();
                Assert.False(lic.Valid);
                Assert.Equal("Chave inválida.", lic.Error);
                // The screen shows the gate's reason unchanged.
                using (var f = new LicenseForm(lic)) Assert.Equal("Chave inválida.", f.Message);
            });
        }

        [Fact]
        public void TheBrandIntroPlaysFromItsFirstPhase()
        {
            // The name types in from 1 s on, so a splash that has just been made has not drawn it.
            using (var intro = new IntroPanel { Size = new Size(Theme.S(560), Theme.S(360)) })
            using (var bmp = new Bitmap(intro.Width, intro.Height))
            {
                intro.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
                // cx is the horizontal centre; ny starts below the point at 37% of the height,
                // pushed down by half of Theme.S(132) plus Theme.S(34), where the name would be
                // typed.
                int cx = bmp.Width / 2, ny = (int)(bmp.Height * 0.37f) + Theme.S(132) / 2 + Theme.S(34), lit = 0;
                // Scans a band from cx - Theme.S(150) to cx + Theme.S(150), Theme.S(44) rows tall.
                for (int x = cx - Theme.S(150); x < cx + Theme.S(150); x++)
                    for (int y = ny; y < ny + Theme.S(44); y++)
                    {
                        var c = bmp.GetPixel(x, y);
                        // A pixel counts as lit only when all three channels are above 200, which
                        // is near white.
                        if (c.R > 200 && c.G > 200 && c.B > 200) lit++;
                    }
                // A single lit pixel would mean the name was already drawn on the first frame.
                Assert.Equal(0, lit);
            }
        }

        [Fact]
        public void LicenceScreenKeepsNoKeyThatVerifyRefuses()
        {
            WithSavedKey(null, () =>
            {
                // CheckSaved with no saved key gives the screen its starting state.
                using (var f = new LicenseForm(MachineId.CheckSaved()))
                {
                    // The forged key is refused: the screen shows the reason, sets no Result and
                    // saves nothing.
                    f.UseKey(Forged()).Wait();
                    Assert.Equal("Chave inválida.", f.Message);
                    Assert.Null(f.Result);
                    Assert.Null(MachineId.SavedKey);
                }
            });
        }

        [Fact]
        public void EachServerRouteOfTheScreenShowsTheRefusalAndSavesNothing()
        {
            // Generated here so the register route and the later sign-in route use the same new
            // address.
            string email = "t" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@exemplo.com";
            // The account is created before it is signed into.
            var routes = new Func<LicenseForm, Task>[] { f => f.UseKey(email), f => f.Trial(), f => f.UseKey("PROMO-10"),
                f => f.SignIn(email, "segredo1", "Ana", ""), f => f.SignIn(email, "segredo1", null, null) };
            // The previous context is kept and restored in the outer finally.
            var prev = SynchronizationContext.Current;
            // As under Application.Run, the answers come back to this thread while DoEvents runs.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                using (StandIn.Start())
                    WithSavedKey(null, () =>
                    {
                        try
                        {
                            foreach (var route in routes)
                                using (var f = new LicenseForm(MachineId.CheckSaved()))
                                {
                                    var t = route(f);
                                    var sw = Stopwatch.StartNew();
                                    // Pumps messages for up to 20 s; DoEvents lets the
                                    // continuations posted to this thread's context run, and Sleep
                                    // keeps the loop from spinning.
                                    while (!t.IsCompleted && sw.ElapsedMilliseconds < 20000) { Application.DoEvents(); Thread.Sleep(5); }
                                    // E-mail, trial, coupon, registration and sign-in all end on
                                    // the same server refusal.
                                    Assert.Equal("Este servidor de testes não emite licenças.", f.Message);
                                    Assert.Null(f.Result);
                                    Assert.Null(MachineId.SavedKey);
                                }
                        }
                        finally { Account.Logout(); File.Delete(Path.Combine(Brand.DataDir, "licenca.email")); }
                    });
            }
            finally { SynchronizationContext.SetSynchronizationContext(prev); }
        }
    }
}
