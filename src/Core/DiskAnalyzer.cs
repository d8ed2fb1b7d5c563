/*
 * Walks a directory tree recursively into FolderNode objects that carry cumulative sizes and file
 * counts, while keeping a bounded set of the largest individual files anywhere below the root.
 * Scan drives the walk through a local function that shares the running totals, the top-file set
 * and the progress timer with it, then turns that set into a BigFile list sorted largest first.
 * IsProtected guards ToRecycleBin, which hands a path to the shell delete operation with undo
 * allowed, and ShowInExplorer opens Explorer on a file or folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
namespace Cylelix.Core
{
    public sealed class FolderNode
    {
        public string Name, Path;
        /// <summary>
        /// Size and Files include every descendant, even subfolders that were dropped from
        /// Children.
        /// </summary>
        public long Size, Files;
        /// <summary>
        /// Set when listing this folder threw; the totals then cover only what was read before the
        /// failure.
        /// </summary>
        public bool Denied;
        /// <summary>
        /// Holds only subfolders of at least 512 KiB, sorted largest first; smaller ones still
        /// count toward this node's totals.
        /// </summary>
        public List<FolderNode> Children = new List<FolderNode>();
        public FolderNode Parent;
        public int Depth;
    }
    // Arquivo grande dentro da pasta analisada.
    public sealed class BigFile
    {
        public string Path;       // caminho completo no disco
        public long Size;         // bytes
        public DateTime Modified; // última gravação
    }
    public static class DiskAnalyzer
    {
        public sealed class Result
        {
            public FolderNode Root;
            /// <summary>
            /// Counts every visited folder, including small ones that were left out of Children.
            /// </summary>
            public int Folders;
            public int Files;
            public TimeSpan Took;
            // Maiores ARQUIVOS da pasta escolhida, em qualquer subpasta, do maior pro menor.
            public List<BigFile> BigFiles = new List<BigFile>();
        }
        /// <summary>
        /// Runs synchronously on the calling thread, and Walk catches only access, IO and security
        /// errors, so cancellation comes out of Scan as an OperationCanceledException. topFiles
        /// bounds the length of BigFiles.
        /// </summary>
        public static Result Scan(string root, Action<string, long> progress,
            CancellationToken cancel, int topFiles = 40)
        {
            var sw = Stopwatch.StartNew();
            var res = new Result();
            // Ordered by size, then path, so Min is always the smallest kept file; topInfo holds
            // write times only for paths that are currently in this set.
            var top = new SortedSet<Tuple<long, string>>();
            var topInfo = new Dictionary<string, DateTime>();
            long total = 0;
            var lastReport = Environment.TickCount;
            res.Root = Walk(new DirectoryInfo(root), null);
            // The root node shows the path exactly as passed in, rather than the bare folder name.
            res.Root.Name = root;
            // Do maior pro menor.
            res.BigFiles = top.Reverse().Select(t => new BigFile {
                Path = t.Item2, Size = t.Item1,
                Modified = topInfo.TryGetValue(t.Item2, out var lw) ? lw : DateTime.MinValue
            }).ToList();
            res.Took = sw.Elapsed;
            Log.Info($"Analisador de disco: {root} · {Format.Bytes(res.Root.Size)} · {res.Files} arquivos em {res.Took.TotalSeconds:0}s");
            return res;
            FolderNode Walk(DirectoryInfo dir, FolderNode parent)
            {
                // Checked once per folder, so cancellation takes effect between folders, not in
                // the middle of a listing.
                cancel.ThrowIfCancellationRequested();
                var node = new FolderNode { Name = dir.Name, Path = dir.FullName, Parent = parent };
                res.Folders++;
                try
                {
                    foreach (var f in dir.EnumerateFiles())
                    {
                        long len;
                        // Reparse-point files are skipped so linked data is not counted, and a
                        // file whose attributes or length cannot be read is skipped silently.
                        try { if ((f.Attributes & FileAttributes.ReparsePoint) != 0) continue; len = f.Length; }
                        catch { continue; }
                        node.Size += len; node.Files++; res.Files++; total += len;
                        // A file enters only while the set is short or when it is strictly larger
                        // than the current smallest. Example with topFiles 40: the 41st file is
                        // added, then the smallest entry and its write time are evicted, which
                        // leaves 40. A file that only ties the smallest is not added.
                        if (top.Count < topFiles || len > top.Min.Item1)
                        {
                            top.Add(Tuple.Create(len, f.FullName));
                            try { topInfo[f.FullName] = f.LastWriteTime; } catch { }
                            if (top.Count > topFiles) { topInfo.Remove(top.Min.Item2); top.Remove(top.Min); }
                        }
                    }
                    foreach (var d in dir.EnumerateDirectories())
                    {
                        // Junctions and other reparse-point directories are not followed, so a
                        // linked tree is not walked a second time.
                        try { if ((d.Attributes & FileAttributes.ReparsePoint) != 0) continue; }
                        catch { continue; }
                        var c = Walk(d, node);
                        node.Size += c.Size; node.Files += c.Files;
                        // 512 * 1024 is 524,288 bytes; the child's size has already been added
                        // above, whether or not the child is kept.
                        if (c.Size >= 512 * 1024) node.Children.Add(c);  // guarda só o que importa
                    }
                }
                catch (UnauthorizedAccessException) { node.Denied = true; }
                catch (IOException) { node.Denied = true; }
                catch (SecurityException) { node.Denied = true; }
                // Fires after a folder is finished, at most about every 150 ms, with the running
                // byte total for the whole scan, so the reported path is the last completed
                // folder.
                if (Environment.TickCount - lastReport > 150)
                {
                    lastReport = Environment.TickCount;
                    progress?.Invoke(dir.FullName, total);
                }
                node.Children.Sort((a, b) => b.Size.CompareTo(a.Size));
                return node;
            }
        }
        // Pastas que o app nunca entrega pra Lixeira — apagar quebra o Windows.
        public static bool IsProtected(string path)
        {
            // Lowercased and stripped of trailing backslashes, so the comparisons below ignore
            // case, and a drive root such as C:\ becomes c:, which the length test catches.
            var p = Path.GetFullPath(path).TrimEnd('\\').ToLowerInvariant();
            var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLowerInvariant();
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToLowerInvariant();
            var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).ToLowerInvariant();
            var pd = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).ToLowerInvariant();
            if (p.Length <= 3) return true;                       // raiz de unidade
            // Matches the folder itself or anything under it; the appended backslash keeps a
            // sibling such as c:\windowsx from matching c:\windows. Empty special-folder paths are
            // skipped.
            foreach (var t in new[] { win, pf, pf86, pd })
                if (!string.IsNullOrEmpty(t) && (p == t || p.StartsWith(t + "\\"))) return true;
            var leaf = Path.GetFileName(p);
            return leaf == "pagefile.sys" || leaf == "hiberfil.sys" || leaf == "swapfile.sys"
                || leaf == "$recycle.bin" || leaf == "system volume information" || p.EndsWith("\\users");
        }
        const uint FO_DELETE = 3;
        const ushort FOF_ALLOWUNDO = 0x40, FOF_NOCONFIRMATION = 0x10,
                     FOF_SILENT = 0x0004, FOF_NOERRORUI = 0x0400;
        /// <summary>
        /// Mirrors the native shell structure field by field, so the field order and Unicode string
        /// marshalling must stay as they are for SHFileOperation to read it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
            [MarshalAs(UnmanagedType.LPWStr)] public string pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpszProgressTitle;
        }
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHFileOperation(ref SHFILEOPSTRUCT op);
        public static bool ToRecycleBin(string path)
        {
            if (IsProtected(path))
                throw new InvalidOperationException("Esse item é do Windows ou de um programa e não pode ser apagado por aqui.");
            // pFrom is a list of paths ended by an extra null, so the single path gets two
            // terminators. FOF_ALLOWUNDO sends the item to the Recycle Bin, and the other flags
            // suppress prompts, progress and error dialogs.
            var op = new SHFILEOPSTRUCT { wFunc = FO_DELETE, pFrom = path + "\0\0",
                fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI };
            int rc = SHFileOperation(ref op);
            Log.Info($"Lixeira: {path}{(rc == 0 && !op.fAnyOperationsAborted ? " (ok)" : $" (falhou {rc})")}");
            // Success also requires that the path no longer exists as a file or directory, so an
            // item the shell skipped silently returns false. Protected paths throw above instead
            // of returning.
            return rc == 0 && !op.fAnyOperationsAborted && !File.Exists(path) && !Directory.Exists(path);
        }
        public static void ShowInExplorer(string path)
        {
            try
            {
                // /select opens the parent folder with the file highlighted, a folder is opened
                // directly, and a path that is neither does nothing.
                if (File.Exists(path)) Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else if (Directory.Exists(path)) Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch (Exception ex) { Log.Warn("Explorer: " + ex.Message); }
        }
    }
}
