using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Cylelix.Core
{
    /// <summary>
    /// ID da máquina (16 letras/números) = SHA-256 dos dados de hardware (GUID do Windows +
    /// CPU + placa-mãe), formatado como "XXXX-XXXX-XXXX-XXXX". Mesmo PC = mesmo ID.
    /// </summary>
    public static class MachineId
    {
        private static string _id;
        /// <summary>
        /// The ID is computed once per process and reused.
        /// </summary>
        public static string Current { get { return _id ?? (_id = Compute()); } }

        // WMI (CPU/placa-mãe) é lento e o resultado nunca muda na máquina: o ID fica em cache,
        // ligado ao MachineGuid do Windows (HKLM\SOFTWARE\Microsoft\Cryptography).
        // Se a máquina mudar, o cache não confunde.
        private static string CachePath
        {
            get { return Path.Combine(Brand.DataDir, "id.cache"); }
        }

        private static string Compute()
        {
            // A missing MachineGuid becomes an empty string, which still hashes and still feeds
            // the ID.
            string guid = (Reg.Get(Hive.HKLM, @"SOFTWARE\Microsoft\Cryptography", "MachineGuid") as string ?? "").Trim();
            try
            {
                if (File.Exists(CachePath))
                {
                    string[] parts = File.ReadAllText(CachePath).Trim().Split('|');
                    // "prova" é a impressão do GUID: se a máquina mudou, não usa o cache antigo
                    if (parts.Length == 2 && parts[0] == HashGuid(guid) && parts[1].Length == 19) return parts[1];
                }
            }
            catch { }
            string id = ComputeFresh(guid);
            try { File.WriteAllText(CachePath, HashGuid(guid) + "|" + id); } catch { }
            return id;
        }

        private static string HashGuid(string guid)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("nvx-guid|" + guid))).Replace("-", "").Substring(0, 16);
        }

        private static string ComputeFresh(string guid)
        {
            string[] parts = new string[]
            {
                guid,
                Cylelix.Core.Wmi.Guard(() => Wmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId"), "", 8000, "processador"),
                Cylelix.Core.Wmi.Guard(() => Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"), "", 8000, "placa-mãe"),
            };
            // Trimming and upper-casing stop whitespace or case differences in WMI values from
            // changing the ID, and "|" keeps adjacent fields from merging.
            string concat = string.Join("|", parts.Select(p => p.Trim().ToUpperInvariant()));
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("ixsalio|" + concat));
                // Only the first 10 hash bytes are used, so the result fits FormatMachineId.
                return License.FormatMachineId(h.Take(10).ToArray()); // 80 bits → 16 caracteres
            }
        }

        private static string Wmi(string query, string prop)
        {
            try
            {
                using (var s = new ManagementObjectSearcher(query))
                    foreach (ManagementObject o in s.Get())
                        return (o[prop] as string ?? "").Trim();
            }
            catch { }
            return "";
        }

        private static string LicensePath { get { return Path.Combine(Brand.DataDir, "licenca.key"); } }
        public static string SavedKey { get { return Security.ReadSecret(LicensePath); } }
        public static void SaveKey(string key)
        {
            Security.WriteSecret(LicensePath, key.Trim(), true);
        }
        /// <summary>Chave antiga em texto claro → grava protegida.</summary>
        public static void Migrate() { Security.MigrateSecret(LicensePath, true); }
        public static void ClearKey()
        {
            try { if (File.Exists(LicensePath)) File.Delete(LicensePath); } catch { }
        }

        /// <summary>Valida a chave guardada (offline) com a chave pública embutida.</summary>
        public static LicenseInfo CheckSaved()
        {
            return License.Verify(SavedKey, Current, License.PublicKeyB64);
        }
    }
}
