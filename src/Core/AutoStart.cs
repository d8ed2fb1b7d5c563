/*
 * Registers or removes a Task Scheduler logon task that starts this same executable with --bandeja
 * 25 seconds after the current user logs on. Enable builds the task XML by string concatenation,
 * writes it to a temp file as UTF-16 and passes it to schtasks /Create. IsEnabled and Disable
 * query and delete the task by the same name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;

namespace Cylelix.Core
{
    /// <summary>
    /// Abre no login minimizado na área do relógio (<c>--bandeja</c>), pra pegar o Modo Jogo
    /// automático. Usa uma tarefa do Agendador com atraso de 25 s depois do login.
    /// </summary>
    public static class AutoStart
    {
        /// <summary>
        /// Same scheduler folder as the automatic clean task.
        /// </summary>
        public const string TaskName = "IxsaLio\\Iniciar com o Windows";
        /// <summary>
        /// Passed as the task's only argument.
        /// </summary>
        public const string TrayArg = "--bandeja";

        private static string Schtasks { get { return Shell.Exe("schtasks.exe"); } }

        public static bool IsEnabled
        {
            get { return Shell.Run(Schtasks, "/Query /TN \"" + TaskName + "\"", null, 15000, null).Ok; }
        }

        public static void Enable(string exePath = null)
        {
            string exe;
            if (exePath != null) exe = exePath;
            else
                using (var p = Process.GetCurrentProcess())
                    exe = p.MainModule.FileName;
            string user = Environment.UserDomainName + "\\" + Environment.UserName;
            // The logon trigger's UserId limits it to this user. StartWhenAvailable is false, so a
            // missed logon is not made up later. PT0S removes the time limit, so the long-running
            // tray process is not stopped by the scheduler.
            string xml =
                "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n" +
                "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\n" +
                "  <RegistrationInfo><Description>Abre o IxsaLio perto do relógio ao entrar no Windows (Modo Jogo automático).</Description></RegistrationInfo>\n" +
                "  <Triggers>\n" +
                "    <LogonTrigger>\n" +
                "      <Enabled>true</Enabled>\n" +
                "      <UserId>" + SecurityElement.Escape(user) + "</UserId>\n" +
                "      <Delay>PT25S</Delay>\n" +
                "    </LogonTrigger>\n" +
                "  </Triggers>\n" +
                "  <Principals>\n" +
                "    <Principal id=\"Author\">\n" +
                "      <UserId>" + SecurityElement.Escape(user) + "</UserId>\n" +
                "      <LogonType>InteractiveToken</LogonType>\n" +
                "      <RunLevel>HighestAvailable</RunLevel>\n" +
                "    </Principal>\n" +
                "  </Principals>\n" +
                "  <Settings>\n" +
                "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\n" +
                "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\n" +
                "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\n" +
                "    <StartWhenAvailable>false</StartWhenAvailable>\n" +
                "    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>\n" +
                "    <Priority>7</Priority>\n" +
                "  </Settings>\n" +
                "  <Actions Context=\"Author\">\n" +
                "    <Exec>\n" +
                "      <Command>" + SecurityElement.Escape(exe) + "</Command>\n" +
                "      <Arguments>" + TrayArg + "</Arguments>\n" +
                "    </Exec>\n" +
                "  </Actions>\n" +
                "</Task>";
            string tmp = Path.Combine(Path.GetTempPath(), "cylelix-inicio.xml");
            File.WriteAllText(tmp, xml, Encoding.Unicode);
            // /F overwrites a task of the same name, so Enable can be called again.
            var r = Shell.Run(Schtasks, "/Create /TN \"" + TaskName + "\" /XML \"" + tmp + "\" /F", null, 20000, null);
            try { File.Delete(tmp); } catch { }
            // A refusal throws with the schtasks output; the temp file has already been deleted.
            if (!r.Ok) throw new InvalidOperationException("O Agendador de Tarefas recusou: " + r.Output.Trim());
            Log.Info("Iniciar com o Windows: ativado");
        }

        public static void Disable()
        {
            // The result is ignored; a missing task is not reported.
            Shell.Run(Schtasks, "/Delete /TN \"" + TaskName + "\" /F", null, 15000, null);
            Log.Info("Iniciar com o Windows: desativado");
        }
    }
}
