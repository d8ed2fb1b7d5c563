using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Cylelix.Core
{
    /// <summary>
    /// Limpeza de arquivos: o catálogo de itens (temporários, cache de atualizações, relatórios de erro,
    /// logs antigos, caches de navegador e Lixeira), a análise sem apagar nada e a limpeza, que pula
    /// os arquivos em uso. Também devolve ao Windows a memória parada dos processos.
    /// </summary>
    public static class Cleaner
    {
        static string Win { get { return Environment.GetFolderPath(Environment.SpecialFolder.Windows); } }
        static string Local { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
        static string Common { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); } }

        /// <summary>
        /// The quick set (QuickClean) is what the dashboard, the tray and the weekly task clean.
        /// Folders are resolved on every run; a folder this system does not have comes out as an
        /// empty or relative path and is skipped, never read against the working directory.
        /// </summary>
        public static List<CleanTarget> Targets { get; } = new List<CleanTarget>
        {
            new CleanTarget
            {
                Id = "temp", Name = "Arquivos temporários", QuickClean = true, DefaultChecked = true, MinAgeMinutes = 24 * 60,
                Description = "Sobras de instalações e de programas nas pastas Temp do usuário e do Windows, com mais de 1 dia.",
                Paths = () => new[] { new CleanPath(Path.GetTempPath()), new CleanPath(Path.Combine(Win, "Temp")) }
            },
            new CleanTarget
            {
                Id = "updates", Name = "Cache do Windows Update", QuickClean = true, DefaultChecked = true,
                Description = "Instaladores de atualizações já aplicadas. Se precisar, o Windows baixa de novo.",
                StopServices = new[] { "wuauserv", "bits" },
                Paths = () => new[] { new CleanPath(Path.Combine(Win, "SoftwareDistribution", "Download")) }
            },
            new CleanTarget
            {
                Id = "errors", Name = "Relatórios de erro", QuickClean = true, DefaultChecked = true,
                Description = "Relatórios de travamento e despejos de memória que o Windows guarda depois de um erro.",
                Paths = () => new[]
                {
                    new CleanPath(Path.Combine(Common, "Microsoft", "Windows", "WER")),
                    new CleanPath(Path.Combine(Local, "Microsoft", "Windows", "WER")),
                    new CleanPath(Path.Combine(Local, "CrashDumps")),
                    new CleanPath(Path.Combine(Win, "Minidump"))
                }
            },
            new CleanTarget
            {
                Id = "logs", Name = "Logs antigos", QuickClean = true, DefaultChecked = true, MinAgeMinutes = 7 * 24 * 60,
                Description = "Registros de instalação e diagnóstico do Windows com mais de 7 dias.",
                Paths = () => new[]
                {
                    new CleanPath(Path.Combine(Win, "Logs"), "*.log"),
                    new CleanPath(Path.Combine(Win, "System32", "LogFiles"), "*.log")
                }
            },
            new CleanTarget
            {
                Id = "chrome", Name = "Cache do Google Chrome", Group = "navegadores", BlockingProcesses = new[] { "chrome" },
                Description = "Páginas e imagens guardadas pelo navegador. Senhas, favoritos e histórico ficam.",
                Paths = () => Profiles(Path.Combine(Local, "Google", "Chrome", "User Data"), "Cache", "Code Cache", "GPUCache")
            },
            new CleanTarget
            {
                Id = "edge", Name = "Cache do Microsoft Edge", Group = "navegadores", BlockingProcesses = new[] { "msedge" },
                Description = "Páginas e imagens guardadas pelo navegador. Senhas, favoritos e histórico ficam.",
                Paths = () => Profiles(Path.Combine(Local, "Microsoft", "Edge", "User Data"), "Cache", "Code Cache", "GPUCache")
            },
            new CleanTarget
            {
                Id = "firefox", Name = "Cache do Firefox", Group = "navegadores", BlockingProcesses = new[] { "firefox" },
                Description = "Páginas e imagens guardadas pelo navegador. Senhas, favoritos e histórico ficam.",
                Paths = () => Profiles(Path.Combine(Local, "Mozilla", "Firefox", "Profiles"), "cache2")
            },
            new CleanTarget
            {
                Id = "recycle", Name = "Lixeira",
                Description = "Esvazia a Lixeira de todos os discos.",
                CustomAnalyze = () => RecycleBin(false), CustomClean = () => RecycleBin(true)
            },
        };

        // Each browser profile (Default, Profile 1...) keeps its own cache folders.
        static IEnumerable<CleanPath> Profiles(string userData, params string[] caches)
        {
            if (!Path.IsPathRooted(userData) || !Directory.Exists(userData)) return new CleanPath[0];
            return Directory.GetDirectories(userData).SelectMany(p => caches.Select(c => new CleanPath(Path.Combine(p, c))));
        }

        /// <summary>Bytes que a limpeza liberaria, sem apagar nada. Preenche LastSize e LastFiles.</summary>
        public static long Analyze(CleanTarget t)
        {
            var r = new CleanResult();
            // A failing analysis reads as nothing found, so one item never stops the others.
            try
            {
                if (t.CustomAnalyze != null) r.BytesFreed = t.CustomAnalyze();
                else Walk(t, false, r);
            }
            catch (Exception e) { Log.Warn("Análise " + t.Name + ": " + e.Message); }
            t.LastSize = r.BytesFreed;
            t.LastFiles = r.FilesDeleted;
            return r.BytesFreed;
        }

        public static long CalculateSize(CleanTarget t) { return Analyze(t); }

        /// <summary>
        /// Skips the whole item (with a Note) while one of its blocking programs is open; otherwise
        /// stops its services, deletes what is old enough and starts the services again. Files in
        /// use are skipped and counted in FilesSkipped.
        /// </summary>
        public static CleanResult Clean(CleanTarget t)
        {
            var r = new CleanResult();
            string open = RunningBlockers(t).FirstOrDefault();
            if (open != null) { r.Note = "feche o " + open + " e limpe de novo"; return r; }
            var stopped = Stop(t.StopServices);
            try
            {
                if (t.CustomClean != null) r.BytesFreed = t.CustomClean();
                else Walk(t, true, r);
            }
            catch (Exception e) { r.Note = e.Message; Log.Error("Limpeza " + t.Name, e); }
            finally { Start(stopped); }
            Log.Info(string.Format("Limpeza: {0} — {1} liberados ({2} arquivos, {3} em uso)", t.Name, Format.Bytes(r.BytesFreed), r.FilesDeleted, r.FilesSkipped));
            if (r.BytesFreed > 0) History.Add("clean", t.Id, t.Name, r.BytesFreed.ToString());
            return r;
        }

        /// <summary>Limpa os itens com esses ids e soma os resultados.</summary>
        public static CleanResult Clean(HashSet<string> ids)
        {
            var total = new CleanResult();
            foreach (var t in Targets.Where(x => ids.Contains(x.Id)))
            {
                var r = Clean(t);
                total.BytesFreed += r.BytesFreed;
                total.FilesDeleted += r.FilesDeleted;
                total.FilesSkipped += r.FilesSkipped;
                if (r.Note != null) total.Note = total.Note == null ? r.Note : total.Note + "; " + r.Note;
            }
            return total;
        }

        /// <summary>Programas abertos que travam o item (nomes de processo de BlockingProcesses).</summary>
        public static List<string> RunningBlockers(CleanTarget t)
        {
            return t.BlockingProcesses.Where(name =>
            {
                var ps = Process.GetProcessesByName(name);
                foreach (var p in ps) p.Dispose();
                return ps.Length > 0;
            }).ToList();
        }

        public static IEnumerable<string> ProcessBlockers(CleanTarget t) { return RunningBlockers(t); }

        // With delete=false the result only counts: BytesFreed is the size found and FilesDeleted
        // the number of files.
        static void Walk(CleanTarget t, bool delete, CleanResult r)
        {
            DateTime cutoff = DateTime.UtcNow.AddMinutes(-t.MinAgeMinutes);
            foreach (var p in t.Paths())
            {
                // An empty or relative folder means "this system has no such folder".
                if (string.IsNullOrEmpty(p.Dir) || !Path.IsPathRooted(p.Dir) || !Directory.Exists(p.Dir)) continue;
                WalkDir(p.Dir, p, cutoff, delete, r);
            }
        }

        static void WalkDir(string dir, CleanPath p, DateTime cutoff, bool delete, CleanResult r)
        {
            string[] files, dirs;
            try
            {
                files = Directory.GetFiles(dir, p.Pattern);
                dirs = p.Recursive ? Directory.GetDirectories(dir) : new string[0];
            }
            catch { return; } // pasta sem permissão de leitura
            foreach (var f in files)
            {
                try
                {
                    var fi = new FileInfo(f);
                    if (fi.LastWriteTimeUtc > cutoff) continue;
                    long len = fi.Length;
                    if (delete) fi.Delete();
                    r.BytesFreed += len;
                    r.FilesDeleted++;
                }
                catch { if (delete) r.FilesSkipped++; } // em uso ou protegido
            }
            foreach (var d in dirs)
            {
                try
                {
                    // Junctions and links are not followed, so a link inside Temp never leads the
                    // clean into another folder.
                    if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue;
                    WalkDir(d, p, cutoff, delete, r);
                    // Only a folder left empty goes, and only one that is itself old enough.
                    if (delete && Directory.GetCreationTimeUtc(d) <= cutoff && !Directory.EnumerateFileSystemEntries(d).Any())
                        Directory.Delete(d);
                }
                catch { }
            }
        }

        static List<string> Stop(string[] services)
        {
            var stopped = new List<string>();
            foreach (var name in services)
            {
                try
                {
                    using (var sc = new ServiceController(name))
                    {
                        if (sc.Status != ServiceControllerStatus.Running) continue;
                        sc.Stop();
                        stopped.Add(name);
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                    }
                }
                catch (Exception e) { Log.Warn("Parar o serviço " + name + ": " + e.Message); }
            }
            return stopped;
        }

        static void Start(List<string> services)
        {
            foreach (var name in services)
            {
                try { using (var sc = new ServiceController(name)) sc.Start(); }
                catch (Exception e) { Log.Warn("Religar o serviço " + name + ": " + e.Message); }
            }
        }

        // SHQUERYRBINFO is a DWORD followed by two 64-bit counts; a 32-bit process packs it to 1
        // byte, a 64-bit one aligns the counts to 8. The buffer is read at the offset that applies.
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHQueryRecycleBin(string rootPath, [In, Out] byte[] info);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHEmptyRecycleBin(IntPtr hwnd, string rootPath, uint flags);

        static long RecycleBin(bool empty)
        {
            int at = IntPtr.Size == 8 ? 8 : 4;
            var info = new byte[at + 16];
            BitConverter.GetBytes(info.Length).CopyTo(info, 0);
            int hr = SHQueryRecycleBin(null, info);
            if (hr != 0) throw new InvalidOperationException("Não foi possível ler a Lixeira (código 0x" + hr.ToString("X8") + ").");
            long size = BitConverter.ToInt64(info, at), items = BitConverter.ToInt64(info, at + 8);
            if (!empty || items == 0) return size;
            // 7 = no confirmation, no progress window, no sound.
            hr = SHEmptyRecycleBin(IntPtr.Zero, null, 7);
            if (hr != 0) throw new InvalidOperationException("O Windows não esvaziou a Lixeira (código 0x" + hr.ToString("X8") + ").");
            return size;
        }

        /// <summary>
        /// Devolve ao Windows a memória de trabalho dos processos (-1 = todos; um pid = só esse
        /// processo). Retorna os MB liberados; processos protegidos ficam como estão.
        /// </summary>
        public static long TrimMemory(int pid = -1)
        {
            long freed = 0;
            Process[] list;
            try { list = pid == -1 ? Process.GetProcesses() : new[] { Process.GetProcessById(pid) }; }
            catch { return 0; }
            foreach (var p in list)
            {
                using (p)
                {
                    try
                    {
                        long before = p.WorkingSet64;
                        if (!Native.EmptyWorkingSet(p.Handle)) continue;
                        p.Refresh();
                        freed += Math.Max(0, before - p.WorkingSet64);
                    }
                    catch { }
                }
            }
            long mb = freed / (1024 * 1024);
            Log.Info("Memória liberada: " + mb + " MB");
            return mb;
        }
    }
}
