/*
 * Checks the local stores: history entries, the freed-bytes total, registry changes with the
 * originals they back up, and a damaged backup file. The registry tests work under a random key
 * below HKCU and delete it afterwards. The damaged-file test overwrites backup.dat and clears
 * Backup's private static _data cache by reflection, so the file is read again as on a new start.
 * It clears the cache once more when done.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Cylelix.Core;
using Microsoft.Win32;
using Xunit;

namespace IxsaLio.Tests
{
    public class StoreTests
    {
        [Fact]
        public void HistoryKeepsWhatWasDoneAndTheBytesFreed()
        {
            string id = Guid.NewGuid().ToString("N");
            // The title carries a tab and is read back with a space in its place.
            History.Add("clean", id, "Limpeza\trápida", "1048576");
            // Reads up to 50 entries and picks this run's entry by its unique id.
            var e = History.Read(50).First(x => x.Ref == id);
            Assert.Equal("clean", e.Kind);
            Assert.Equal("Limpeza rápida", e.Title);

            long before = Stats.TotalFreed;
            // A negative amount leaves the total unchanged; only the 1000 is added.
            Stats.AddFreed(-5);
            Stats.AddFreed(1000);
            Assert.Equal(before + 1000, Stats.TotalFreed);
        }

        [Fact]
        public void RegOpApplyAndRevertPutBackTheOriginalValue()
        {
            string path = @"Software\IxsaLioTests\" + Guid.NewGuid().ToString("N");
            try
            {
                Reg.Set(Hive.HKCU, path, "Mode", 3, RegistryValueKind.DWord);
                var op = RegOp.Dword(Hive.HKCU, path, "Mode", 0);
                // Applying records the original value 3 under op.BackupKey.
                Reg.Apply(op);
                Assert.True(Reg.Matches(op));
                Assert.True(Backup.TryGet(op.BackupKey, out _));

                Reg.Apply(RegOp.Dword(Hive.HKCU, path, "Mode", 1));   // the first original stays
                // Revert writes back 3, the value before the first apply, and removes the backup
                // entry.
                Reg.Revert(op);
                Assert.Equal(3, Convert.ToInt32(Reg.Get(Hive.HKCU, path, "Mode")));
                Assert.False(Backup.TryGet(op.BackupKey, out _));

                // This value did not exist before, so reverting must delete it rather than leave
                // any value.
                var created = RegOp.Str(Hive.HKCU, path, "Novo", "x");
                Reg.Apply(created);
                Reg.Revert(created);
                Assert.Null(Reg.Get(Hive.HKCU, path, "Novo"));
            }
            finally { try { Registry.CurrentUser.DeleteSubKeyTree(path); } catch { } }
        }

        [Fact]
        public void ABackupFileThatCannotBeReadWholeIsNotWrittenOverAndTheChangeIsRefused()
        {
            string file = Path.Combine(Brand.DataDir, "backup.dat"), path = @"Software\IxsaLioTests\" + Guid.NewGuid().ToString("N");
            // Reaches the private static cache that holds the parsed backup file.
            var cache = typeof(Backup).GetField("_data", BindingFlags.NonPublic | BindingFlags.Static);
            // The real file's bytes, or null when there was none, so the finally block can restore
            // or delete it.
            byte[] before = File.Exists(file) ? File.ReadAllBytes(file) : null;
            // A malformed line in the middle: the originals after it must survive the next change.
            string text = "reg:a\t" + Convert.ToBase64String(new byte[] { 49 }) + "\r\nmal\t%%%\r\nreg:b\t" + Convert.ToBase64String(new byte[] { 50 }) + "\r\n";
            try
            {
                File.WriteAllText(file, text);
                cache.SetValue(null, null);   // read afresh, as on a new start
                // The change must fail with IOException before the registry is touched, and the
                // file must stay byte for byte as written.
                Assert.Throws<IOException>(() => Reg.Apply(RegOp.Dword(Hive.HKCU, path, "Mode", 0)));
                Assert.Null(Reg.Get(Hive.HKCU, path, "Mode"));
                Assert.Equal(text, File.ReadAllText(file));
            }
            finally
            {
                if (before != null) File.WriteAllBytes(file, before); else File.Delete(file);
                // Cleared again so later tests read the restored file rather than this test's
                // text.
                cache.SetValue(null, null);
                try { Registry.CurrentUser.DeleteSubKeyTree(path); } catch { }
            }
        }
    }
}
