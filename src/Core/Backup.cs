using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Cylelix.Core
{
    /// <summary>
    /// Guarda o valor de cada recurso ANTES de mexer nele, pra poder reverter.
    /// Uma chave por recurso, gravada UMA vez na primeira alteração e removida ao reverter.
    /// O valor vai em Base64 pra sobreviver a aspas, tabs e caminhos com espaço.
    /// </summary>
    public static class Backup
    {
        private static readonly object Lock = new object();
        private static Dictionary<string, string> _data;

        private static string FilePath { get { return Path.Combine(Brand.DataDir, "backup.dat"); } }

        /// <summary>
        /// Loaded once and cached. Lines with no tab or an empty key are skipped. A bad Base64
        /// value or a failed read is logged and ends reading, keeping only the lines before it;
        /// such a map is not cached, so the next access reads the file again. Callers hold Lock.
        /// </summary>
        private static Dictionary<string, string> Data
        {
            get
            {
                if (_data != null) return _data;
                // Keys are case-insensitive, so keys that differ only in case share one entry.
                var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    if (File.Exists(FilePath))
                    {
                        foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                        {
                            int tab = line.IndexOf('\t');
                            if (tab <= 0) continue;
                            string key = line.Substring(0, tab);
                            string value = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(tab + 1)));
                            data[key] = value;
                        }
                    }
                    _data = data;
                }
                catch (Exception e) { Log.Error("Falha ao ler backup", e); }
                return data;
            }
        }

        /// <summary>
        /// The whole map goes to a .tmp file first and then replaces the real file, so a failed
        /// write leaves the old backup in place. A file that could not be read whole is not
        /// written over, or the originals it still holds would be lost. The caller must hold Lock.
        /// </summary>
        private static void Save()
        {
            if (_data == null) throw new IOException("Não foi possível ler o backup.dat.");
            var sb = new StringBuilder();
            foreach (var kv in Data)
                sb.Append(kv.Key).Append('\t').Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(kv.Value))).Append("\r\n");
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
            if (File.Exists(FilePath)) File.Delete(FilePath);
            File.Move(tmp, FilePath);
        }

        /// <summary>
        /// Only the first value is kept and later calls do nothing, so a revert restores the value
        /// from before any change.
        /// </summary>
        public static void StoreIfAbsent(string key, string originalValue)
        {
            lock (Lock)
            {
                if (Data.ContainsKey(key)) return;
                Data[key] = originalValue;
                Save();
            }
        }

        /// <summary>
        /// Unlike StoreIfAbsent, this overwrites an existing value.
        /// </summary>
        public static void Set(string key, string value)
        {
            lock (Lock)
            {
                Data[key] = value;
                Save();
            }
        }

        public static bool TryGet(string key, out string value)
        {
            lock (Lock) return Data.TryGetValue(key, out value);
        }

        public static void Remove(string key)
        {
            lock (Lock)
            {
                // The file is rewritten only when the key existed.
                if (Data.Remove(key)) Save();
            }
        }

        public static int Count
        {
            get { lock (Lock) return Data.Count; }
        }

        public static List<string> Keys
        {
            get { lock (Lock) return Data.Keys.ToList(); }
        }

        /// <summary>
        /// Os originais que sabem voltar sozinhos, na ordem do arquivo: cada valor de registro
        /// ("reg:") e o plano de energia ("power:plan") são um grupo; o DNS de todas as placas
        /// ("dns4:") é um grupo só. Outras chaves (como "profile:active") não são originais.
        /// </summary>
        public static string[] Groups()
        {
            lock (Lock)
                return Data.Keys.Where(k => k.StartsWith("reg:", StringComparison.OrdinalIgnoreCase) || k.Equals(PowerPlan.BackupKey, StringComparison.OrdinalIgnoreCase)
                                            || k.StartsWith("dns4:", StringComparison.OrdinalIgnoreCase))
                                .Select(k => k.StartsWith("dns4:", StringComparison.OrdinalIgnoreCase) ? "dns4:" : k)
                                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>Põe de volta o original de um grupo de Groups() e apaga o backup dele.</summary>
        public static void Restore(string group)
        {
            if (group.Equals("dns4:", StringComparison.OrdinalIgnoreCase)) { NetTools.RestoreOriginalDns(); return; }
            string v;
            if (!TryGet(group, out v)) return;
            if (group.StartsWith("reg:", StringComparison.OrdinalIgnoreCase))
            {
                // "reg:HKLM\Software\X|Y" → hive HKLM, path "Software\X", name "Y" (see RegOp.BackupKey).
                string rest = group.Substring(4);
                int slash = rest.IndexOf('\\'), bar = rest.IndexOf('|', slash + 1);
                Reg.Restore((Hive)Enum.Parse(typeof(Hive), rest.Substring(0, slash)), rest.Substring(slash + 1, bar - slash - 1), rest.Substring(bar + 1), v);
            }
            else if (group.Equals(PowerPlan.BackupKey, StringComparison.OrdinalIgnoreCase)) PowerPlan.SetActive(v);
            Remove(group);
        }
    }
}
