/*
 * Repair and safety tools page: restore points, undo of all changes, installing the app, SFC and
 * DISM runs, the data folder, and a console log. The actions that do long work (CreateRestore,
 * UndoAll, RunTool) share the _working flag, so only one of them runs at a time. Each writes
 * progress or results into _log. The install card's text and button depend on
 * Installer.IsInstalled and Installer.RunningInstalled, which are read once when the page is
 * built.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI.Pages
{
    public class ToolsPage : Page
    {
        /// <summary>
        /// Shared by the long-running actions and reset in their finally blocks.
        /// </summary>
        private bool _working;
        /// <summary>
        /// Console shared by every tool; Undo.All and Shell.Run receive its Append method to stream
        /// lines into it.
        /// </summary>
        private readonly LogBox _log = new LogBox { BoxHeight = Theme.S(240) };

        public ToolsPage()
            : base("Reparo e segurança", "Ponto de restauração, reparo do Windows, instalação e desfazer alterações.")
        {
            // proteção: ponto de restauração e desfazer
            var restore = new ActionCard("Ponto de restauração", "Cria uma \"foto\" do sistema que permite voltar o Windows inteiro ao estado de agora. O Cylelix já cria um automaticamente antes da primeira alteração de cada sessão.", "shield");
            restore.AddButton("Criar agora", "shield", ButtonKind.Primary, () => CreateRestore());
            // Passed as a method group, so the button calls RestorePoint.OpenSystemRestore
            // directly, with no busy check.
            restore.AddButton("Abrir Restauração do Sistema", null, ButtonKind.Secondary, RestorePoint.OpenSystemRestore);
            var undo = new ActionCard("Desfazer todas as otimizações", "Volta cada valor alterado pelo Cylelix ao que era antes: registro, serviços, plano de energia, hibernação e DNS. Não traz de volta arquivos limpos nem apps removidos.", "undo") { GlyphColor = Theme.Warn };
            undo.AddButton("Desfazer tudo", "undo", ButtonKind.Danger, () => UndoAll());
            Body.Add(new HRow(0, restore, undo));

            // instalação no PC
            var install = new ActionCard(Installer.IsInstalled ? "Instalado neste PC" : "Instalar no PC",
                Installer.IsInstalled
                    ? "O Cylelix está em " + Installer.InstallDir + ", com atalhos e desinstalação pelo Windows (Configurações › Aplicativos)."
                    : "Instale para ter atalhos na Área de Trabalho e no Menu Iniciar, limpeza automática confiável e desinstalação pelo Windows.",
                "download") { GlyphColor = Installer.IsInstalled ? Theme.Good : Theme.Accent2 };
            // The install button is shown when the app is not installed, or when it is installed
            // but this running copy is not the installed one.
            if (!Installer.IsInstalled || !Installer.RunningInstalled)
            {
                install.AddButton(Installer.IsInstalled ? "Atualizar instalação" : "Instalar no PC", "download", ButtonKind.Primary, () =>
                {
                    using (var form = new InstallForm())
                    {
                        form.ShowDialog(this);
                        // After a successful install, the installed copy is scheduled to start
                        // once this process exits, and this copy then quits.
                        if (form.Installed)
                        {
                            Ui.Info("Instalado", "Pronto! O Cylelix vai abrir a versão instalada agora.");
                            Installer.LaunchInstalledAfterExit();
                            Application.Exit();
                        }
                    }
                });
            }
            Body.Add(install);

            // reparo do Windows
            var sfc = new ActionCard("Verificar arquivos do sistema (SFC)", "Procura arquivos do Windows corrompidos e os substitui por cópias originais. Indicado quando aparecem erros estranhos, telas azuis ou travamentos. Leva de 5 a 15 minutos.", "search");
            // SFC output is decoded as Encoding.Unicode; DISM passes null and leaves the encoding
            // choice to Shell.Run.
            sfc.AddButton("Executar SFC", "play", ButtonKind.Secondary, () => RunTool("sfc.exe", "/scannow", Encoding.Unicode));
            var dism = new ActionCard("Reparar imagem do Windows (DISM)", "Baixa da Microsoft cópias saudáveis dos componentes do Windows. Rode quando o SFC não conseguir corrigir tudo, e depois rode o SFC de novo. Precisa de internet.", "settings2");
            dism.AddButton("Executar DISM", "play", ButtonKind.Secondary, () => RunTool("dism.exe", "/Online /Cleanup-Image /RestoreHealth", null));
            Body.Add(new SectionHeader("Reparo do Windows"));
            Body.Add(new HRow(0, sfc, dism));

            var log = new ActionCard("Registro de alterações", "Tudo que o Cylelix altera fica anotado com data e hora, junto com o backup dos valores originais.", "folder");
            log.AddButton("Abrir pasta de dados", "folder", ButtonKind.Secondary, () =>
            {
                // The folder path is quoted so paths with spaces stay one argument; a failure to
                // start Explorer is ignored.
                try { Process.Start("explorer.exe", "\"" + Brand.DataDir + "\""); }
                catch { }
            });
            Body.Add(log);

            Body.Add(new SectionHeader("Console"));
            Body.Add(_log);
        }

        private async Task CreateRestore()
        {
            // A click while another tool is working returns silently here, unlike RunTool, which
            // tells the user.
            if (_working) return;
            _working = true;
            try
            {
                string err = null;
                // err is filled through the out parameter inside the work delegate and read only
                // after the await completes.
                bool ok = await Ui.Work("Criando ponto de restauração (pode levar até 1 minuto)...",
                    () => RestorePoint.Create("IxsaLio - ponto manual", out err));
                _log.Append(ok ? "Ponto de restauração criado." : "Falhou: " + err);
                if (ok) { Ui.Info("Pronto", "Ponto de restauração criado."); return; }
                // A null err is shown as "Erro desconhecido.".
                Ui.Error("Não foi possível criar", err ?? "Erro desconhecido.");
            }
            finally { _working = false; }
        }

        private async Task UndoAll()
        {
            if (_working) return;
            // The empty-backup check and the confirmation both come before _working is set, so
            // cancelling leaves the flag untouched.
            if (Backup.Count == 0) { Ui.Info("Nada para desfazer", "O Cylelix ainda não alterou nada neste PC."); return; }
            if (!Ui.Confirm("Desfazer tudo", "Todas as alterações feitas pelo Cylelix serão revertidas para os valores originais.\n\nContinuar?", "Desfazer tudo", true)) return;
            _working = true;
            try
            {
                _log.Append("> Desfazendo todas as otimizações...");
                // Undo.All logs each line through _log.Append and returns the number of items
                // restored, which the two messages below report.
                int count = await Ui.Work("Desfazendo alterações...", () => Undo.All(_log.Append));
                _log.Append(string.Format("Concluído: {0} itens restaurados.", count));
                Ui.Info("Alterações desfeitas", string.Format("{0} itens restaurados. Reinicie o PC para concluir.", count));
            }
            finally { _working = false; }
        }

        private async Task RunTool(string exe, string args, Encoding enc)
        {
            // Unlike the other actions, a busy page tells the user instead of ignoring the click.
            if (_working) { Ui.Info("Aguarde", "Já existe uma ferramenta rodando."); return; }
            _working = true;
            try
            {
                _log.Append("> " + exe + " " + args);
                ShellResult res = await Ui.Work(
                    "Executando " + exe + " (pode demorar, não feche o app)...",
                    () => Shell.Run(Shell.Exe(exe), args, _log.Append, 2 * 60 * 60 * 1000, enc));
                // A failed run logs the exit code and points the user to the streamed output above
                // it.
                _log.Append(res.Ok ? "Concluído com sucesso." : "Terminou com código " + res.ExitCode + ". Veja as mensagens acima.");
                Ui.Status(exe + (res.Ok ? " concluído." : " terminou com avisos."), false);
            }
            finally { _working = false; }
        }
    }
}
