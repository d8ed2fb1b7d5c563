using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cylelix.Core;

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
            Application.ThreadException += (s, e) => Log.Error("Erro na interface: " + e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Error("Erro fatal: " + e.ExceptionObject);
            TaskScheduler.UnobservedTaskException += (s, e) => { Log.Error("Erro em tarefa: " + e.Exception); e.SetObserved(); };
            Log.Info("Iniciando " + Brand.AppName + " " + Brand.Version + " (" + string.Join(" ", args) + ")");
            MachineId.Migrate();
            Security.HardenDataDir();
            return 0;
        }
    }
}
