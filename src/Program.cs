using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cylelix.Core;
using Cylelix.UI;

namespace Cylelix
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Log.Error("Erro na interface", e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Error("Erro fatal", e.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (s, e) => { Log.Error("Erro em tarefa", e.Exception); e.SetObserved(); };
            Log.Info("Iniciando " + Brand.AppName + " " + Brand.Version + " (" + string.Join(" ", args) + ")");
            Func<string, bool> has = f => args.Any(a => string.Equals(a, f, StringComparison.OrdinalIgnoreCase));
            MachineId.Migrate();
            Security.HardenDataDir();
            // The weekly task: no window, no hand-over; RunHeadless cleans nothing without a licence.
            if (has("--auto-clean")) return AutoClean.RunHeadless();
            Themes.LoadSaved();
            // Uninstalling is the one start that needs no licence.
            if (has("--uninstall")) return Installer.UninstallInteractive() ? 0 : 1;
            if (has("--aguardar")) WaitForOldCopy();
            else if (MainForm.SignalShowExisting()) return 0;

            var lic = GateBehindSplash();
            if (!lic.Valid)
            {
                Log.Warn("Licença: " + lic.Error);
                using (var f = new LicenseForm(lic)) { f.ShowDialog(); lic = f.Result; }
                if (lic == null) return 1;
            }
            if (!has(AutoStart.TrayArg) && Installer.ShouldOffer)
                using (var f = new InstallForm())
                {
                    f.ShowDialog();
                    if (f.Installed) { Installer.LaunchInstalledAfterExit(); return 0; }
                    Installer.Decline();
                }
            Application.Run(new MainForm(lic, has(AutoStart.TrayArg)));
            return 0;
        }

        /// <summary>A passagem para a janela principal: chave salva, renovação, bloqueio e relógio.</summary>
        internal static LicenseInfo Gate()
        {
            return Security.CheckClock(Online.ApplyBlock(Online.TryRenew(MachineId.CheckSaved())));
        }

        /// <summary>A abertura da marca (IntroPanel) fica na tela enquanto a licença é conferida.</summary>
        internal static LicenseInfo GateBehindSplash()
        {
            using (var splash = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = false, BackColor = Theme.Bg, ClientSize = new System.Drawing.Size(Theme.S(560), Theme.S(360)) })
            {
                splash.Controls.Add(new IntroPanel { Dock = DockStyle.Fill, Status = "Conferindo a licença..." });
                // WMI and the licence server can take seconds, so the gate runs off the UI thread.
                var gate = Task.Run(() => Gate());
                splash.Shown += async (s, e) => { try { await gate; } catch { } splash.Close(); };
                splash.ShowDialog();
                return gate.Result;
            }
        }

        /// <summary>
        /// A new copy taking over (after logout, install or update): the old one is asked to
        /// close, and this one waits for it instead of handing over to it.
        /// </summary>
        static void WaitForOldCopy()
        {
            try { using (var ev = EventWaitHandle.OpenExisting(MainForm.ExitEventName)) ev.Set(); } catch { }
            using (var me = Process.GetCurrentProcess())
                foreach (var p in Process.GetProcessesByName(me.ProcessName))
                    using (p) try { if (p.Id != me.Id) p.WaitForExit(30000); } catch { }
        }
    }
}
