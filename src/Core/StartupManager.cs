/*
 * Gathers startup entries from the per-user and machine Run keys (including the 32-bit view) and
 * from the per-user and common Startup folders. It switches them on or off by writing the matching
 * StartupApproved value instead of touching the entry itself. List calls AddRegistry and
 * AddFolder, which read the approval state through IsEnabled and take description and publisher
 * from the executable's version resource. SetEnabled and EnableByRef write a 12-byte value whose
 * first byte carries the state, and log each change to History with a hive|path|name reference
 * that EnableByRef can replay. ExePath and ExtractExe derive the executable path that
 * StartupImpact matches against running processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace Cylelix.Core
{
    /// <summary>
    /// Name doubles as the value name looked up under ApprovedPath in ApprovedHive, so the three
    /// together locate the on/off state.
    /// </summary>
    public sealed class StartupItem
    {
        public string Name;          // id no registro / nome do arquivo
        public string Command;       // comando ou caminho do .lnk
        public string Location;      // onde está
        public string Publisher;     // da versão do PE
        public bool Enabled;
        public Hive ApprovedHive;    // onde vive o StartupApproved correspondente
        public string ApprovedPath;
        public string Description;   // FileDescription do PE

        /// <summary>
        /// Falls back to the file name without its extension when no description is set.
        /// </summary>
        public string DisplayName => !string.IsNullOrEmpty(Description) ? Description : Path.GetFileNameWithoutExtension(Name);
    }

    // Ativa/desativa itens de inicialização pelo StartupApproved: valor REG_BINARY de 12 bytes.
    public static class StartupManager
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Run32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Ends with a backslash so the Run, Run32 and StartupFolder sub-key names can be appended.
        /// </summary>
        const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        public static List<StartupItem> List()
        {
            var items = new List<StartupItem>();
            // HKCU and HKLM Run entries share the "Run" approval sub-key, each under its own hive.
            AddRegistry(items, Hive.HKCU, Run, "Registro (usuário)", Approved + "Run");
            AddRegistry(items, Hive.HKLM, Run, "Registro (todos os usuários)", Approved + "Run");
            AddRegistry(items, Hive.HKLM, Run32, "Registro (todos, 32 bits)", Approved + "Run32");
            AddFolder(items, Environment.GetFolderPath(Environment.SpecialFolder.Startup), Hive.HKCU, "Pasta Inicializar (usuário)");
            AddFolder(items, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), Hive.HKLM, "Pasta Inicializar (todos)");
            // Enabled items first, then alphabetical by display name, ignoring case.
            return items.OrderByDescending(i => i.Enabled).ThenBy(i => i.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        static void AddRegistry(List<StartupItem> items, Hive hive, string path, string label, string approved)
        {
            try
            {
                // Any exception while reading one source is logged and skips only that source; the
                // other sources are still read.
                using (var root = Reg.Root(hive))
                using (var key = root.OpenSubKey(path))
                {
                    if (key == null) return;
                    foreach (var name in key.GetValueNames())
                    {
                        // An empty name is the key's default value and is skipped.
                        if (string.IsNullOrEmpty(name)) continue;
                        // Non-string values get an empty command.
                        string cmd = key.GetValue(name) as string ?? "";
                        var item = new StartupItem { Name = name, Command = cmd, Location = label, ApprovedHive = hive, ApprovedPath = approved };
                        item.Enabled = IsEnabled(item);
                        // If no executable can be extracted or the file is missing, FillInfo
                        // changes nothing and the next line falls back to the value name.
                        FillInfo(item, ExtractExe(cmd));
                        if (string.IsNullOrEmpty(item.Description)) item.Description = name;
                        items.Add(item);
                    }
                }
            }
            catch (Exception ex) { Log.Error("Ler inicialização " + path, ex); }
        }

        static void AddFolder(List<StartupItem> items, string folder, Hive hive, string label)
        {
            try
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                foreach (var file in Directory.GetFiles(folder))
                {
                    string n = Path.GetFileName(file);
                    // desktop.ini is folder metadata, not a startup entry.
                    if (n.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    var item = new StartupItem
                    {
                        Name = n, Command = file, Location = label,
                        ApprovedHive = hive, ApprovedPath = Approved + "StartupFolder",
                        Description = Path.GetFileNameWithoutExtension(n) // atalhos: mostrar o nome do arquivo
                    };
                    item.Enabled = IsEnabled(item);
                    // Atalho ".lnk": fica o nome do arquivo, sem ler VERSIONINFO.
                    if (!file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                        FillInfo(item, file);
                    items.Add(item);
                }
            }
            catch (Exception ex) { Log.Error("Ler pasta Inicializar", ex); }
        }

        /// <summary>
        /// Only bit 0 of the first byte is tested, so any even first byte counts as enabled.
        /// </summary>
        static bool IsEnabled(StartupItem item)
        {
            var data = Reg.Get(item.ApprovedHive, item.ApprovedPath, item.Name) as byte[];
            if (data == null || data.Length == 0) return true; // sem registro = ativo
            return (data[0] & 0x01) == 0; // 02 = ativo, 03 = desativado
        }

        public static void SetEnabled(StartupItem item, bool enabled)
        {
            // The whole 12-byte value is replaced, so whatever bytes were there before are not
            // kept.
            var data = new byte[12];
            data[0] = (byte)(enabled ? 0x02 : 0x03);
            if (!enabled)
            {
                // Ao desativar, grava o FILETIME do momento nos últimos 8 bytes.
                var ft = BitConverter.GetBytes(DateTime.Now.ToFileTime());
                // Fills bytes 4–11. Bytes 1–3 stay zero, and an enabling write leaves bytes 4–11
                // zero as well.
                Array.Copy(ft, 0, data, 4, 8);
            }
            Reg.Set(item.ApprovedHive, item.ApprovedPath, item.Name, data, RegistryValueKind.Binary);
            item.Enabled = enabled;
            Log.Info((enabled ? "Inicialização ativada: " : "Inicialização desativada: ") + item.DisplayName);
            // The reference is built in the hive|path|name shape that EnableByRef splits.
            History.Add(enabled ? "startup-on" : "startup-off",
                item.ApprovedHive + "|" + item.ApprovedPath + "|" + item.Name, item.DisplayName);
        }

        // Reativa a partir de uma referência guardada no Histórico ("hive|caminho|nome").
        public static bool EnableByRef(string reference, string displayName)
        {
            var p = (reference ?? "").Split('|');
            Hive hive;
            // A value name containing '|' splits into more than three parts and is rejected.
            if (p.Length != 3 || !Enum.TryParse(p[0], out hive)) return false;
            // The check looks at the StartupApproved value itself, not the Run entry or the file.
            if (Reg.Get(hive, p[1], p[2]) == null) return false; // programa removido
            var data = new byte[12];
            // Same layout SetEnabled writes when enabling. Unlike SetEnabled, no StartupItem is
            // updated here.
            data[0] = 0x02;
            Reg.Set(hive, p[1], p[2], data, RegistryValueKind.Binary);
            Log.Info("Inicialização ativada (pelo Histórico): " + displayName);
            History.Add("startup-on", reference, displayName);
            return true;
        }

        // Caminho do executável do item — para localizar o programa no disco.
        public static string ExePath(StartupItem item)
        {
            try
            {
                string c = item.Command ?? "";
                // Shortcuts are resolved to their target through the WScript.Shell COM object, and
                // only when the .lnk file exists. An empty target gives null.
                if (c.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && File.Exists(c))
                {
                    var t = Type.GetTypeFromProgID("WScript.Shell");
                    object shell = Activator.CreateInstance(t);
                    try
                    {
                        object shortcut = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { c });
                        var target = shortcut.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null) as string;
                        return string.IsNullOrEmpty(target) ? null : target;
                    }
                    finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
                }
                // Non-shortcut commands, and missing .lnk files, go through command-line parsing
                // instead.
                return ExtractExe(c);
            }
            catch { return null; }
        }

        /// <summary>
        /// With a leading quote, returns the quoted text: "\"C:\\A\\app.exe\" -m" gives
        /// C:\A\app.exe, and an empty pair of quotes gives null. Otherwise it cuts after the first
        /// ".exe": "C:\\T\\x.exe -s" gives C:\T\x.exe. With no ".exe" after position 0, it returns
        /// the first space-separated word, so "rundll32 foo" gives "rundll32".
        /// </summary>
        static string ExtractExe(string cmd)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return null;
            cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
            if (cmd.StartsWith("\""))
            {
                int end = cmd.IndexOf('"', 1);
                return end > 1 ? cmd.Substring(1, end - 1) : null;
            }
            int i = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return i > 0 ? cmd.Substring(0, i + 4) : cmd.Split(' ')[0];
        }

        /// <summary>
        /// Overwrites Description and Publisher only with non-blank values. A null path, a missing
        /// file or a version-read error leaves the item unchanged.
        /// </summary>
        static void FillInfo(StartupItem item, string exe)
        {
            try
            {
                if (exe == null || !File.Exists(exe)) return;
                var vi = FileVersionInfo.GetVersionInfo(exe);
                if (!string.IsNullOrWhiteSpace(vi.FileDescription)) item.Description = vi.FileDescription.Trim();
                if (!string.IsNullOrWhiteSpace(vi.CompanyName)) item.Publisher = vi.CompanyName.Trim();
            }
            catch { }
        }
    }
}
