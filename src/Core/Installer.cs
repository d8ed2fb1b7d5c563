using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace Cylelix.Core
{
    /// <summary>
    /// Instalação "de verdade" do Cylelix: copia o programa para Arquivos de Programas, cria os
    /// atalhos, registra no Painel de Controle (Adicionar/Remover Programas) e entende o
    /// parâmetro --uninstall (igual a um instalador profissional).
    /// </summary>
    public static class Installer
    {
        /// <summary>
        /// One key name serves both hives; KeyHive picks HKLM or HKCU, so install and uninstall
        /// must read the same "instalacao" setting or they will look in different places.
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\IxsaLio";
        private static string MachineDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "IxsaLio"); }
        }
        private static string UserDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "IxsaLio"); }
        }

        /// <summary>Instalado "Só para mim"? (padrão é o computador inteiro)</summary>
        private static bool PerUser { get { return Settings.Get("instalacao") == "usuario"; } }
        /// <summary>
        /// The hive follows the install mode, so the registry entry and the files always sit in the
        /// same scope (machine or user).
        /// </summary>
        private static Hive KeyHive { get { return PerUser ? Hive.HKCU : Hive.HKLM; } }

        /// <summary>Para onde vai o Cylelix (Arquivos de Programas, ou ...\AppData\Local\Programs).</summary>
        public static string InstallDir { get { return PerUser ? UserDir : MachineDir; } }
        public static string InstalledExe { get { return Path.Combine(InstallDir, "IxsaLio.exe"); } }
        private static string CurrentExe { get { return Process.GetCurrentProcess().MainModule.FileName; } }
        private static string DesktopLink
        {
            get { return Path.Combine(Environment.GetFolderPath(PerUser ? Environment.SpecialFolder.DesktopDirectory : Environment.SpecialFolder.CommonDesktopDirectory), "IxsaLio.lnk"); }
        }
        private static string StartMenuLink
        {
            get { return Path.Combine(Environment.GetFolderPath(PerUser ? Environment.SpecialFolder.StartMenu : Environment.SpecialFolder.CommonStartMenu), "IxsaLio.lnk"); }
        }

        public static bool IsInstalled
        {
            // Both the key and the exe are required: a leftover key with no exe, or an exe with no
            // key, counts as not installed.
            get { return Reg.KeyExists(KeyHive, UninstallKey) && File.Exists(InstalledExe); }
        }

        /// <summary>
        /// Pausa de alguns segundos (ping) para o cmd.exe oculto esperar o processo do Cylelix
        /// sair antes de continuar.
        /// </summary>
        private static string Wait(int seconds) { return "ping -n " + (seconds + 1) + " 127.0.0.1 >nul"; }

        public static bool RunningInstalled
        {
            // GetFullPath normalizes relative and dotted forms, and the comparison ignores case
            // because Windows paths do.
            get { return string.Equals(Path.GetFullPath(CurrentExe), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>Deve oferecer a instalação? (não está rodando da cópia instalada)</summary>
        public static bool ShouldOffer
        {
            get
            {
                try
                {
                    // Any exception below makes the property false, so a failed check never shows
                    // the offer.
                    if (RunningInstalled) return false;
                    if (IsInstalled) return true; // já instalado: normalmente é uma atualização
                    // Only the flag file's existence matters; the timestamp written in Decline is
                    // never read here.
                    return !File.Exists(DeclinedFlag);
                }
                catch { return false; }
            }
        }

        private static string DeclinedFlag { get { return Path.Combine(Brand.DataDir, "nao-instalar.flag"); } }

        public static void Decline()
        {
            // A failed write is ignored, so the offer will simply appear again on the next start.
            try { File.WriteAllText(DeclinedFlag, DateTime.Now.ToString("o")); } catch { }
        }

        /// <summary>Copia o app, cria atalhos e registra no Painel de Controle.</summary>
        public static void Install(bool desktop, bool startMenu, Action<string> status)
        {
            // Machine mode is set before the first copy because InstallDir reads the setting; the
            // fallback then switches it and copies again. A second failure propagates to the
            // caller.
            if (status != null) status("Copiando arquivos...");
            try
            {
                Settings.Set("instalacao", "computador");
                CopyTo(InstallDir);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                Log.Warn("Arquivos de Programas bloqueado (" + ex.Message + "). Instalando na pasta do usuário.");
                if (status != null) status("Instalando na sua pasta de usuário...");
                Settings.Set("instalacao", "usuario");
                CopyTo(InstallDir);
            }

            if (status != null) status("Criando atalhos...");
            // An unchecked option deletes an existing shortcut, so reinstalling with different
            // choices does not leave stale links.
            if (desktop) CreateShortcut(DesktopLink, InstalledExe); else TryDelete(DesktopLink);
            if (startMenu) CreateShortcut(StartMenuLink, InstalledExe); else TryDelete(StartMenuLink);

            if (status != null) status("Registrando no Windows...");
            Hive h = KeyHive;
            Reg.Set(h, UninstallKey, "DisplayName", "IxsaLio");
            Reg.Set(h, UninstallKey, "DisplayVersion", Brand.Version);
            Reg.Set(h, UninstallKey, "Publisher", "Cylelix Studio");
            Reg.Set(h, UninstallKey, "DisplayIcon", InstalledExe + ",0");
            Reg.Set(h, UninstallKey, "InstallLocation", InstallDir);
            Reg.Set(h, UninstallKey, "UninstallString", "\"" + InstalledExe + "\" --uninstall");
            Reg.Set(h, UninstallKey, "InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            // The size is in kilobytes and counts only the exe, e.g. 3,145,728 bytes gives 3072.
            Reg.Set(h, UninstallKey, "EstimatedSize", (int)(new FileInfo(InstalledExe).Length / 1024), RegistryValueKind.DWord);
            Reg.Set(h, UninstallKey, "NoModify", 1, RegistryValueKind.DWord);
            Reg.Set(h, UninstallKey, "NoRepair", 1, RegistryValueKind.DWord);

            // Pré-compila o app nativamente (elimina o JIT de toda execução)
            Precompile(InstalledExe);

            // Mantém a limpeza automática e o início automático válidos para o novo caminho
            // — quem já tinha ligado não perde nada ao atualizar/mover.
            try { if (AutoClean.IsEnabled) AutoClean.Enable(InstalledExe); } catch { }
            // The delete comes last, so a failed install keeps the "declined" choice.
            try { if (AutoStart.IsEnabled) AutoStart.Enable(InstalledExe); } catch { }

            TryDelete(DeclinedFlag);
            Log.Info("Instalado em " + InstallDir);
        }

        private static void CopyTo(string dir)
        {
            Directory.CreateDirectory(dir);
            string target = Path.Combine(dir, "IxsaLio.exe");
            // When already running from the target, copying would overwrite the running exe, so
            // nothing is done.
            if (string.Equals(Path.GetFullPath(CurrentExe), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                return;

            // The copy goes to a .tmp file first, so the old exe stays in place until the new
            // bytes are fully written.
            string tmp = target + ".tmp";
            File.Copy(CurrentExe, tmp, true);
            if (File.Exists(target))
            {
                // The old exe may still be locked by a closing instance, and deleting a running
                // exe is refused as access denied. Up to 10 retries 400 ms apart (about 4 s), then
                // the 11th IOException or refusal propagates; other exceptions propagate at once.
                for (int i = 0; ; i++)
                {
                    try { File.Delete(target); break; }
                    catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException) && i < 10) { Thread.Sleep(400); }
                }
            }
            // File.Move fails if the target exists, which is why the old file is deleted first.
            File.Move(tmp, target);
        }

        // --- Pré-compilação (NGen) ---
        private static string NgenExe
        {
            get { return Path.Combine(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "ngen.exe"); }
        }

        /// <summary>
        /// Roda o ngen em segundo plano: compila o Cylelix em código nativo, eliminando o JIT
        /// a cada execução.
        /// </summary>
        public static void Precompile(string exe)
        {
            try
            {
                // This returns silently when ngen or the exe is missing, so a runtime without ngen
                // simply skips precompilation.
                if (!File.Exists(NgenExe) || !File.Exists(exe)) return;
                var psi = new ProcessStartInfo(NgenExe, "install \"" + exe + "\" /nologo /silent");
                psi.CreateNoWindow = true; psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // ngen is not awaited; the version is recorded even if the background compile
                // later fails, so it is not retried.
                Process.Start(psi)?.Dispose();
                // marca a versão sem esperar o ngen terminar
                Settings.Set("ngen", Brand.Version);
                Log.Info("Pré-compilação (NGen) iniciada");
            }
            catch (Exception ex) { Log.Warn("NGen: " + ex.Message); }
        }

        /// <summary>Reexecutado no início: se a versão mudou (atualização na pasta do app),
        /// pré-compila de novo o executável instalado.</summary>
        public static void PrecompileIfNeeded()
        {
            try
            {
                // This runs only from the installed copy, so a copy run elsewhere never triggers
                // ngen.
                if (RunningInstalled && Settings.Get("ngen") != Brand.Version)
                    Precompile(InstalledExe);
            }
            catch { }
        }

        private static void RemovePrecompiled()
        {
            try
            {
                if (!File.Exists(NgenExe)) return;
                var psi = new ProcessStartInfo(NgenExe, "uninstall \"" + InstalledExe + "\" /nologo /silent");
                psi.CreateNoWindow = true; psi.UseShellExecute = false;
                // This waits up to 20 s so the native image is removed before the install folder
                // is deleted.
                using (var p = Process.Start(psi)) p?.WaitForExit(20000);
            }
            catch { }
        }

        /// <summary>Depois que o processo atual sair, abre o Cylelix instalado.</summary>
        public static void LaunchInstalledAfterExit()
        {
            // Wait(2) gives "ping -n 3", about 2 s, for this process to exit. The empty "" is the
            // window title that start takes as its first quoted argument.
            Process.Start(new ProcessStartInfo(Shell.Exe("cmd.exe"), "/c " + Wait(2) + " & start \"\" \"" + InstalledExe + "\" --aguardar")
            { CreateNoWindow = true, UseShellExecute = false });
        }

        private static void CreateShortcut(string lnkPath, string target)
        {
            try
            {
                // Late-bound COM through the ProgID, so no interop reference is needed; any
                // failure is only logged and the install continues.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object link = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                Type lt = link.GetType();
                lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { target });
                lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(target) });
                lt.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
                lt.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { "IxsaLio — Cylelix Studio" });
                lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
            }
            catch (Exception ex)
            {
                Log.Error("Criar atalho " + lnkPath, ex);
            }
        }

        /// <summary>Encerra outras cópias do Cylelix antes de desinstalar (ficheiros travados não apagam).</summary>
        private static void CloseOtherInstances()
        {
            try
            {
                using (Process me = Process.GetCurrentProcess())
                foreach (Process p in Process.GetProcessesByName(me.ProcessName))
                {
                    using (p)
                    {
                        // Processes are matched by name, so this skips only the current one; each
                        // other gets a graceful close, then a kill after 3 s.
                        if (p.Id == me.Id) continue;
                        try
                        {
                            if (!p.CloseMainWindow() || !p.WaitForExit(3000))
                            {
                                p.Kill();
                                p.WaitForExit(3000);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        private static void TryDelete(string f)
        {
            try { if (File.Exists(f)) File.Delete(f); } catch { }
        }

        /// <summary>Desinstala o Cylelix (chamado por --uninstall). Devolve true se concluída.</summary>
        public static bool UninstallInteractive()
        {
            // The steps below follow the order in the comment: undo only when backups exist, stop
            // automation before files go, then close instances so locked files can be deleted.
            if (UI.DarkDialog.Show(null, "Desinstalar IxsaLio",
                "O IxsaLio será removido deste computador.",
                "Desinstalar", "Cancelar", true) != System.Windows.Forms.DialogResult.OK)
                return false;

            // Desmontagem, nesta ordem:
            //   1) restaura o estado de origem do Windows (Undo) quando o usuário confirma
            //   2) desliga a limpeza e a execução automáticas
            //   3) encerra instâncias abertas para liberar ficheiros travados
            //   4) pré-compilação, atalhos e registro
            //   5) remove a pasta de instalação do Cylelix
            if (Backup.Count > 0 && UI.DarkDialog.Show(null, "Desfazer as otimizações?",
                "Quer voltar todas as configurações do Windows ao que eram antes do Cylelix?\n\n" +
                    "Se escolher Manter, o PC continua otimizado mesmo sem o app.",
                "Desfazer tudo", "Manter") == System.Windows.Forms.DialogResult.OK)
            {
                try { Undo.All(null); }
                catch (Exception ex) { Log.Error("Desfazer na desinstalação", ex); }
            }

            // remove a limpeza automática ANTES de apagar arquivos
            try { AutoClean.Disable(); } catch { }
            try { AutoStart.Disable(); } catch { }

            CloseOtherInstances();
            RemovePrecompiled();
            TryDelete(DesktopLink);
            TryDelete(StartMenuLink);
            // false means a missing key does not throw; other errors are swallowed so removal
            // continues.
            try { using (RegistryKey k = Reg.Root(KeyHive)) k.DeleteSubKeyTree(UninstallKey, false); } catch { }
            Log.Info("Desinstalado");

            // Depois que o processo sair: remove a pasta de instalação.
            Process.Start(new ProcessStartInfo(Shell.Exe("cmd.exe"), "/c " + Wait(3) + " & rmdir /s /q \"" + InstallDir + "\"")
            { CreateNoWindow = true, UseShellExecute = false });

            // The folder is deleted by a detached cmd about 3 s after this returns, because the
            // running exe lives inside it.
            UI.DarkDialog.Show(null, "Pronto", "IxsaLio foi removido. Obrigado por usar!", "OK");
            return true;
        }
    }
}
