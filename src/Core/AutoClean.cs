/*
 * Registers, removes and runs a weekly Task Scheduler job that starts this same executable with
 * --auto-clean, and performs the quick clean that the job triggers. Enable writes a task
 * definition to a temp XML file and hands it to schtasks. IsEnabled and Disable query and delete
 * the task by the same name. RunHeadless is the scheduled entry point: it checks the saved
 * license, runs QuickClean over the cleaner targets flagged for quick cleaning, and writes a
 * summary line that LastRun reads back. QuickJunk adds up the same targets without deleting
 * anything.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;

namespace Cylelix.Core
{
    /// <summary>
    /// Limpeza semanal automática pelo Agendador de Tarefas (--auto-clean), só nos alvos
    /// marcados como de limpeza rápida, sem virar processo de segundo plano pesado.
    /// </summary>
    public static class AutoClean
    {
        /// <summary>
        /// The backslash puts the task inside a folder of the scheduler library. A task already
        /// registered under an old name would not be found by IsEnabled or Disable.
        /// </summary>
        public const string TaskName = "IxsaLio\\Limpeza automatica";

        private static string Schtasks { get { return Shell.Exe("schtasks.exe"); } }
        /// <summary>
        /// Holds one line, the local run time as dd/MM/yyyy HH:mm plus the freed amount, written by
        /// RunHeadless.
        /// </summary>
        private static string LastRunFile { get { return Path.Combine(Brand.DataDir, "ultima-limpeza.txt"); } }

        public static bool IsEnabled
        {
            // Treats a successful schtasks /Query as proof that the task exists; the query fails
            // when no task has that name.
            get { return Shell.Run(Schtasks, "/Query /TN \"" + TaskName + "\"", null, 15000, null).Ok; }
        }

        public static string LastRun
        {
            get
            {
                // Any read error gives null, the same as never having run.
                try { return File.Exists(LastRunFile) ? File.ReadAllText(LastRunFile).Trim() : null; }
                catch { return null; }
            }
        }

        /// <summary>Cria a tarefa semanal (domingo, 12h; roda assim que possível se o PC estava desligado).</summary>
        public static void Enable(string exePath = null)
        {
            string exe = exePath ?? Process.GetCurrentProcess().MainModule.FileName;
            string user = Environment.UserDomainName + "\\" + Environment.UserName;
            // StartBoundary is tomorrow at 12:00, so the first run is the first Sunday on or after
            // that date. Enabling on a Sunday sets the boundary to Monday, and the first run comes
            // six days later. StartWhenAvailable makes up a missed run, PT1H stops a run after an
            // hour, and IgnoreNew skips a start while one is still running.
            string xml = string.Format(
                "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n" +
                "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\n" +
                "  <RegistrationInfo><Description>Limpeza semanal de arquivos temporários do IxsaLio.</Description></RegistrationInfo>\n" +
                "  <Triggers>\n" +
                "    <CalendarTrigger>\n" +
                "      <StartBoundary>{0:yyyy-MM-dd}T12:00:00</StartBoundary>\n" +
                "      <Enabled>true</Enabled>\n" +
                "      <ScheduleByWeek><DaysOfWeek><Sunday /></DaysOfWeek><WeeksInterval>1</WeeksInterval></ScheduleByWeek>\n" +
                "    </CalendarTrigger>\n" +
                "  </Triggers>\n" +
                "  <Principals>\n" +
                "    <Principal id=\"Author\">\n" +
                "      <UserId>{1}</UserId>\n" +
                "      <LogonType>InteractiveToken</LogonType>\n" +
                "      <RunLevel>HighestAvailable</RunLevel>\n" +
                "    </Principal>\n" +
                "  </Principals>\n" +
                "  <Settings>\n" +
                "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\n" +
                "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\n" +
                "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\n" +
                "    <StartWhenAvailable>true</StartWhenAvailable>\n" +
                "    <ExecutionTimeLimit>PT1H</ExecutionTimeLimit>\n" +
                "    <Priority>7</Priority>\n" +
                "  </Settings>\n" +
                "  <Actions Context=\"Author\">\n" +
                "    <Exec>\n" +
                "      <Command>{2}</Command>\n" +
                "      <Arguments>--auto-clean</Arguments>\n" +
                "    </Exec>\n" +
                "  </Actions>\n" +
                "</Task>",
                DateTime.Today.AddDays(1), SecurityElement.Escape(user), SecurityElement.Escape(exe));
            string tmp = Path.Combine(Path.GetTempPath(), "cylelix-task.xml");
            // Written as UTF-16 to match the encoding declared in the XML header.
            File.WriteAllText(tmp, xml, Encoding.Unicode);
            // /F replaces an existing task of the same name, so calling Enable again updates the
            // executable path.
            var r = Shell.Run(Schtasks, "/Create /TN \"" + TaskName + "\" /XML \"" + tmp + "\" /F", null, 20000, null);
            // The temp file is deleted whether or not schtasks accepted it, before the result is
            // checked.
            try { File.Delete(tmp); } catch { }
            if (!r.Ok) throw new InvalidOperationException("O Agendador de Tarefas recusou: " + r.Output.Trim());
            Log.Info("Limpeza automática semanal ativada");
        }

        public static void Disable()
        {
            // The result is ignored: when no task exists the delete just fails, and the log still
            // says it was disabled.
            Shell.Run(Schtasks, "/Delete /TN \"" + TaskName + "\" /F", null, 15000, null);
            Log.Info("Limpeza automática desativada");
        }

        /// <summary>Limpa os alvos de limpeza rápida e devolve os bytes liberados.</summary>
        public static long QuickClean()
        {
            long total = 0;
            // Each target is cleaned separately. An exception is logged, that target adds nothing,
            // and the rest still run.
            foreach (var t in Cleaner.Targets.Where(x => x.QuickClean))
            {
                try { total += Cleaner.Clean(t).BytesFreed; }
                catch (Exception e) { Log.Error("Limpeza rápida " + t.Name, e); }
            }
            return total;
        }

        /// <summary>Quanto a limpeza rápida liberaria, sem apagar nada.</summary>
        public static long QuickJunk()
        {
            long total = 0;
            foreach (var t in Cleaner.Targets.Where(x => x.QuickClean))
            {
                // Same targets as QuickClean, but errors are dropped without logging.
                try { total += Cleaner.Analyze(t); }
                catch { }
            }
            return total;
        }

        /// <summary>Execução pela tarefa agendada, sem janela. 2 = licença inválida.</summary>
        public static int RunHeadless()
        {
            // The license is checked before anything is deleted. An invalid one returns exit code
            // 2; a completed run returns 0.
            if (!MachineId.CheckSaved().Valid)
            {
                Log.Warn("Limpeza automática: licença inválida, nada feito.");
                return 2;
            }
            long liberado = QuickClean();
            // A failed write of the summary does not change the exit code.
            try { File.WriteAllText(LastRunFile, DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " · " + Format.Bytes(liberado) + " liberados"); }
            catch { }
            Log.Info("Limpeza automática concluída: " + Format.Bytes(liberado));
            return 0;
        }
    }
}
