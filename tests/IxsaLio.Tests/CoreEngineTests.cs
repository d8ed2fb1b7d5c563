using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Cylelix.Core;
using Microsoft.Win32;
using Xunit;

namespace IxsaLio.Tests
{
    // Undo.All restores every group in backup.dat, so it must not run beside other tests that use Backup.
    [Collection("backup.dat")]
    public class CoreEngineTests
    {
        static string NewDir()
        {
            // The runs point TMPDIR at a folder of their own; the machine's /tmp is never cleaned.
            Assert.NotEqual("/tmp/", Path.GetTempPath());
            string d = Path.Combine(Path.GetTempPath(), "clean-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        static string Make(string dir, string name, int bytes, double ageDays)
        {
            string f = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            System.IO.File.WriteAllBytes(f, new byte[bytes]);
            System.IO.File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddDays(-ageDays));
            return f;
        }

        static void Chattr(string flag, string f) { using (var p = Process.Start("chattr", flag + " \"" + f + "\"")) p.WaitForExit(); }

        [Fact]
        public void QuickCleanEmptiesOldTempFilesAndKeepsNewOnes()
        {
            string dir = NewDir();
            string old = Make(dir, "sub/old.tmp", 300, 2), fresh = Make(dir, "new.tmp", 50, 0);
            Assert.True(AutoClean.QuickJunk() >= 300);
            Assert.True(AutoClean.QuickClean() >= 300);
            Assert.False(System.IO.File.Exists(old));
            Assert.True(System.IO.File.Exists(fresh));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void CleanSkipsAndCountsFilesItCannotDelete()
        {
            string dir = NewDir();
            string old = Make(dir, "a/old.log", 1000, 1), fresh = Make(dir, "new.log", 10, 0), locked = Make(dir, "locked.log", 500, 1);
            var t = new CleanTarget { Id = "t", Name = "Teste", MinAgeMinutes = 60, Paths = () => new[] { new CleanPath(dir) } };
            Chattr("+i", locked);   // immutable: even root cannot delete it, as Windows refuses a file in use
            try
            {
                Assert.Equal(1500, Cleaner.Analyze(t));
                Assert.Equal(2, t.LastFiles);
                Assert.True(System.IO.File.Exists(old));   // the analysis deletes nothing

                var r = Cleaner.Clean(t);
                Assert.Equal(1000, r.BytesFreed);
                Assert.Equal(1, r.FilesDeleted);
                Assert.Equal(1, r.FilesSkipped);
                Assert.Null(r.Note);
                Assert.False(System.IO.File.Exists(old));
                Assert.True(System.IO.File.Exists(fresh) && System.IO.File.Exists(locked));
            }
            finally { Chattr("-i", locked); Directory.Delete(dir, true); }
        }

        [Fact]
        public void AFolderThisSystemDoesNotHaveNeverReachesTheWorkingDirectory()
        {
            // Under Mono the Windows folder is "", so Path.Combine(Windows, "Temp") is just "Temp".
            string rel = "rel-" + Guid.NewGuid().ToString("N");
            string f = Make(Path.GetFullPath(rel), "old.tmp", 10, 30);
            try
            {
                var t = new CleanTarget { Id = "t", Name = "Teste", Paths = () => new[] { new CleanPath(Path.Combine("", rel)) } };
                Assert.Equal(0, Cleaner.Clean(t).FilesDeleted);
                Assert.True(System.IO.File.Exists(f));
            }
            finally { Directory.Delete(rel, true); }
        }

        const string Usb = @"SYSTEM\CurrentControlSet\Services\USB";

        [Fact]
        public void UsbSuspendAppliesRevertsAndUndoAllPutsTheOriginalBack()
        {
            bool existed = Reg.KeyExists(Hive.HKLM, Usb);
            string before = Reg.Serialize(Hive.HKLM, Usb, "DisableSelectiveSuspend");
            try
            {
                Reg.Set(Hive.HKLM, Usb, "DisableSelectiveSuspend", 0, RegistryValueKind.DWord);
                var t = UsbSuspend.CreateTweak();
                Assert.True(t.IsAvailable());
                Assert.False(t.IsApplied());
                t.Apply();
                Assert.True(t.IsApplied());
                t.Revert();
                Assert.False(t.IsApplied());
                Assert.Equal("DWORD|0", Reg.Serialize(Hive.HKLM, Usb, "DisableSelectiveSuspend"));

                t.Apply();
                var log = new List<string>();
                Assert.True(Undo.All(log.Add) >= 1);
                Assert.False(t.IsApplied());
                Assert.Equal("DWORD|0", Reg.Serialize(Hive.HKLM, Usb, "DisableSelectiveSuspend"));
                Assert.Contains(log, l => l.Contains("DisableSelectiveSuspend"));
                Assert.DoesNotContain(Backup.Groups(), g => g.Contains("DisableSelectiveSuspend"));
            }
            finally
            {
                if (existed) Reg.Restore(Hive.HKLM, Usb, "DisableSelectiveSuspend", before);
                else Registry.LocalMachine.DeleteSubKeyTree(Usb, false);
            }
        }

        [Fact]
        public void UsageSendsPageCountsAndOnlyTheErrorsNotYetSent()
        {
            var json = new JavaScriptSerializer();
            Usage.Page("Limpeza \"rápida\"");
            Usage.Page("Limpeza \"rápida\"");
            Usage.Page(null);
            var pages = json.Deserialize<Dictionary<string, object>>(Usage.PagesJson());
            Assert.Equal(2, pages["Limpeza \"rápida\""]);

            Usage.PendingErrorsJson();
            Usage.ErrorsSent();
            string a = "erro A " + Guid.NewGuid(), b = "erro B\n" + Guid.NewGuid();
            Log.Error(a);
            var sent = Usage.PendingErrorsJson();
            Assert.Contains(json.Deserialize<string[]>(sent), l => l.EndsWith(a));
            Log.Error(b);
            Usage.ErrorsSent();   // the ping accepted only what it sent
            var left = json.Deserialize<string[]>(Usage.PendingErrorsJson());
            Assert.DoesNotContain(left, l => l.EndsWith(a));
            Assert.Contains(left, l => l.EndsWith(b));
            Usage.ErrorsSent();
            string none = Usage.PendingErrorsJson();
            Assert.True(json.Deserialize<string[]>(none).Length > 0 || none == "[]");
        }
    }
}
