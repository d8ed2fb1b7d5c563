/*
 * Describes single registry value changes as data (RegOp) and performs them through Reg on the
 * 64-bit view of HKLM or HKCU. Apply first serializes the current value as "TYPE|VALUE" or
 * "ABSENT" into Backup under the op's BackupKey, then writes or deletes the value. Revert restores
 * that snapshot and removes it. Without a snapshot, Revert writes RevertValue or, failing that,
 * deletes the value. Matches tells whether the live value already equals the op's target. The read
 * helpers turn exceptions into null, Unknown, false or an empty array, while Set and Delete let
 * them propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Cylelix.Core
{
    /// <summary>
    /// Uma operação de tweak descrita como dado, não como código.
    /// Assim os tweaks simples viram uma linha, a aplicação é a mesma para
    /// todos e o backup sabe restaurar sem que cada tweak escreva isso.
    /// </summary>
    public sealed class RegOp
    {
        /// <summary>
        /// Root maps HKLM to LocalMachine and every other hive value to CurrentUser.
        /// </summary>
        public Hive Hive;
        public string Path;
        public string Name;
        public RegistryValueKind Kind;
        /// <summary>
        /// A null Value makes Apply delete the value, and makes Matches expect it to be absent.
        /// </summary>
        public object Value;
        public object RevertValue; // null = o tweak não tem como saber o valor original; a chave é removida ao desfazer

        /// <summary>
        /// One key per hive, path and value name, e.g. "reg:HKLM\Software\X|Y", so two ops on the
        /// same value share one backup slot.
        /// </summary>
        public string BackupKey { get { return "reg:" + Hive + "\\" + Path + "|" + Name; } }

        public static RegOp Dword(Hive h, string path, string name, int value, object revert = null)
        {
            // The value is boxed as int, which Matches relies on when it casts op.Value to int.
            return new RegOp { Hive = h, Path = path, Name = name, Kind = RegistryValueKind.DWord, Value = value, RevertValue = revert };
        }

        public static RegOp Str(Hive h, string path, string name, string value, object revert = null)
        {
            return new RegOp { Hive = h, Path = path, Name = name, Kind = RegistryValueKind.String, Value = value, RevertValue = revert };
        }

        public static RegOp Bin(Hive h, string path, string name, byte[] value, object revert = null)
        {
            return new RegOp { Hive = h, Path = path, Name = name, Kind = RegistryValueKind.Binary, Value = value, RevertValue = revert };
        }
    }

    public static class Reg
    {
        public static RegistryKey Root(Hive h)
        {
            // The 64-bit view is forced so a 32-bit process reads and writes the same keys as
            // 64-bit Windows tools and is not redirected.
            return RegistryKey.OpenBaseKey(h == Hive.HKLM ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                                           RegistryView.Registry64);
        }

        public static object Get(Hive h, string path, string name)
        {
            try
            {
                // Environment references in ExpandString values are left unexpanded, so Serialize
                // records and Restore writes back the literal %VAR% text.
                using (var root = Root(h))
                using (var k = root.OpenSubKey(path, false))
                    return k == null ? null : k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            }
            catch { return null; }
        }

        public static RegistryValueKind GetKind(Hive h, string path, string name)
        {
            try
            {
                using (var root = Root(h))
                using (var k = root.OpenSubKey(path, false))
                    return k == null ? RegistryValueKind.Unknown : k.GetValueKind(name);
            }
            catch { return RegistryValueKind.Unknown; }
        }

        /// <summary>
        /// CreateSubKey creates any missing keys along the path; access or write errors are not
        /// caught here.
        /// </summary>
        public static void Set(Hive h, string path, string name, object value, RegistryValueKind kind = RegistryValueKind.String)
        {
            using (var root = Root(h))
            using (var k = root.CreateSubKey(path, true))
            {
                if (k == null) throw new InvalidOperationException("Não foi possível abrir " + path);
                k.SetValue(name, value, kind);
            }
        }

        /// <summary>
        /// A missing key or missing value is ignored; other registry errors still propagate.
        /// </summary>
        public static void Delete(Hive h, string path, string name)
        {
            using (var root = Root(h))
            using (var k = root.OpenSubKey(path, true))
                if (k != null) k.DeleteValue(name, false);
        }

        public static bool KeyExists(Hive h, string path)
        {
            try
            {
                using (var root = Root(h))
                using (var k = root.OpenSubKey(path, false))
                    return k != null;
            }
            catch { return false; }
        }

        public static string[] SubKeys(Hive h, string path)
        {
            try
            {
                using (var root = Root(h))
                using (var k = root.OpenSubKey(path, false))
                    return k == null ? new string[0] : k.GetSubKeyNames();
            }
            catch { return new string[0]; }
        }

        /// <summary>
        /// Registra o valor ANTES de mexer, no formato "TIPO|VALOR" ou "ABSENT". É o que deixa o
        /// "Restaurar tudo" voltar exatamente ao estado anterior ao Cylelix.
        /// </summary>
        public static string Serialize(Hive h, string path, string name)
        {
            object v = Get(h, path, name);
            // Get gives null both for a missing value and for a read error, so either case is
            // recorded as ABSENT.
            if (v == null) return "ABSENT";
            var kind = GetKind(h, path, name);
            switch (kind)
            {
                case RegistryValueKind.DWord: return "DWORD|" + ((int)v).ToString(System.Globalization.CultureInfo.InvariantCulture);
                case RegistryValueKind.QWord: return "QWORD|" + ((long)v).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Bytes become hex without dashes, e.g. {0x0A, 0xFF} becomes "0AFF"; HexToBytes
                // reverses it.
                case RegistryValueKind.Binary: return "BINARY|" + BitConverter.ToString((byte[])v).Replace("-", "");
                case RegistryValueKind.MultiString: return "MULTI|" + string.Join("\u0001", (string[])v);
                case RegistryValueKind.ExpandString: return "EXPAND|" + v;
                // Covers String and every other kind, including Unknown.
                default: return "STRING|" + (v == null ? null : v.ToString());
            }
        }

        public static void Restore(Hive h, string path, string name, string serialized)
        {
            // Both ABSENT and a missing snapshot mean the value did not exist before, so restoring
            // means deleting it.
            if (serialized == null || serialized == "ABSENT") { Delete(h, path, name); return; }
            // Splits at the first '|' only, so a value that itself contains '|' is kept whole.
            int i = serialized.IndexOf('|');
            string tipo = serialized.Substring(0, i);
            string val = serialized.Substring(i + 1);
            switch (tipo)
            {
                case "DWORD": Set(h, path, name, int.Parse(val, System.Globalization.CultureInfo.InvariantCulture), RegistryValueKind.DWord); break;
                case "QWORD": Set(h, path, name, long.Parse(val, System.Globalization.CultureInfo.InvariantCulture), RegistryValueKind.QWord); break;
                case "BINARY": Set(h, path, name, HexToBytes(val), RegistryValueKind.Binary); break;
                case "MULTI": Set(h, path, name, val.Split('\u0001'), RegistryValueKind.MultiString); break;
                case "EXPAND": Set(h, path, name, val, RegistryValueKind.ExpandString); break;
                default: Set(h, path, name, val, RegistryValueKind.String); break;
            }
        }

        static byte[] HexToBytes(string hex)
        {
            // Two hex characters per byte; a trailing odd character is ignored.
            var bytes = new byte[hex.Length / 2];
            for (int k = 0; k < bytes.Length; k++)
                bytes[k] = byte.Parse(hex.Substring(k * 2, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture);
            return bytes;
        }

        /// <summary>Comparação específica de tipo — não trata ausência de chave como erro.</summary>
        public static bool Matches(RegOp op)
        {
            object current = Get(op.Hive, op.Path, op.Name);
            // A null target means the op wants the value gone, so only absence counts as a match.
            if (op.Value == null) return current == null;
            if (current == null) return false;
            switch (op.Kind)
            {
                case RegistryValueKind.DWord:
                    // A value that cannot be converted to a number counts as a mismatch rather
                    // than an error.
                    try { return (int)Convert.ToInt64(current) == (int)op.Value; } catch { return false; }
                case RegistryValueKind.Binary:
                    {
                        var a = current as byte[];
                        var b = (byte[])op.Value;
                        return a != null && a.SequenceEqual(b);
                    }
                default:
                    // String kinds are compared case-insensitively, so "On" matches "on".
                    return string.Equals(current.ToString(), op.Value.ToString(), StringComparison.OrdinalIgnoreCase);
            }
        }

        public static void Apply(RegOp op)
        {
            // The snapshot is taken before any write, so it holds the value as it was before this
            // op changed it.
            Backup.StoreIfAbsent(op.BackupKey, Serialize(op.Hive, op.Path, op.Name));
            if (op.Value == null) Delete(op.Hive, op.Path, op.Name); // tweaks de remoção
            else Set(op.Hive, op.Path, op.Name, op.Value, op.Kind);
        }

        public static void Revert(RegOp op)
        {
            string saved;
            // The snapshot is removed after it is restored, so a second Revert falls through to
            // RevertValue or deletion.
            if (Backup.TryGet(op.BackupKey, out saved))
            {
                Restore(op.Hive, op.Path, op.Name, saved);
                Backup.Remove(op.BackupKey);
            }
            else if (op.RevertValue != null)
                Set(op.Hive, op.Path, op.Name, op.RevertValue, op.Kind);
            else
                Delete(op.Hive, op.Path, op.Name); // não há original confiável — remove a chave que o tweak criou
        }
    }
}
