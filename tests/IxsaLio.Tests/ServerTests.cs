/*
 * Checks the client's account, licence, backup, ping and update calls against a local test server
 * started by StandIn.Start, which refuses every licence request with one fixed message. Each test
 * works under a freshly generated e-mail address, so runs never meet an account left by an earlier
 * run. A finally block signs out, so the shared data folder keeps no session, saved e-mail or key
 * for the next test. The file paths are rebuilt from Brand.DataDir on every read. Where a change
 * must reach the server, the test reads the server's own records through Store and looks for it
 * there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Cylelix.Core;
using Xunit;

namespace IxsaLio.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// The refusal text the test server sends on every licence route; each route must raise it
        /// unchanged as the exception message.
        /// </summary>
        const string NoKey = "Este servidor de testes não emite licenças.";
        static string KeyFile { get { return Path.Combine(Brand.DataDir, "licenca.key"); } }
        static string EmailFile { get { return Path.Combine(Brand.DataDir, "licenca.email"); } }
        static string AvatarFile { get { return Path.Combine(Brand.DataDir, "conta.avatar"); } }

        /// <summary>
        /// Builds an address from "t", the first ten hex digits of a new GUID and a fixed domain,
        /// so every call registers an address no other run used.
        /// </summary>
        static string NewEmail() { return "t" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@exemplo.com"; }

        // Signs out and drops what an account leaves in the data folder.
        static void SignOut() { Account.Logout(); File.Delete(EmailFile); }

        [Fact]
        public void EveryLicenceRouteRefusesWithTheServersTextAndNothingIsSaved()
        {
            // The server is disposed at the end of the using block, after the inner finally has
            // run, so sign-out still reaches a live server.
            using (StandIn.Start())
                try
                {
                    // Starts signed out and without a saved e-mail, so each route below is tried
                    // from the same clean state.
                    SignOut();
                    // Activate, StartTrial and Redeem must each surface the server's refusal as an
                    // InvalidOperationException with exactly NoKey as its message.
                    Assert.Equal(NoKey, Assert.Throws<InvalidOperationException>(() => Online.Activate("ana@exemplo.com", MachineId.Current)).Message);
                    Assert.Equal(NoKey, Assert.Throws<InvalidOperationException>(() => Online.StartTrial(MachineId.Current)).Message);
                    Assert.Equal(NoKey, Assert.Throws<InvalidOperationException>(() => Online.Redeem("PROMO-10", MachineId.Current)).Message);
                    // Activate keeps the e-mail only after a key came back.
                    Assert.False(File.Exists(EmailFile));
                    // Registering also signs in, which FetchLicense needs; its refusal must leave
                    // no key file behind.
                    Account.Register("Ana", NewEmail(), "segredo1", "");
                    Assert.Equal(NoKey, Assert.Throws<InvalidOperationException>(() => Account.FetchLicense()).Message);
                    Assert.False(File.Exists(KeyFile));
                }
                finally { SignOut(); }
        }

        [Fact]
        public void AnAccountIsCreatedSignedIntoChangesPasswordAndSignsOut()
        {
            // Kept in a local so the duplicate registration and the later logins use the same
            // address.
            string email = NewEmail();
            using (var server = StandIn.Start())
                try
                {
                    Account.Register("Ana", email, "segredo1", "");
                    Assert.True(Account.LoggedIn);
                    Assert.Equal("Ana", Account.SavedName);
                    Assert.Equal(email, Online.SavedEmail);
                    // A second registration with the same address is refused with the server's
                    // duplicate text, and the first account is untouched.
                    Assert.Equal("Já existe uma conta com esse e-mail.", Assert.Throws<InvalidOperationException>(() => Account.Register("Ana", email, "segredo1", "")).Message);

                    Account.ChangePassword("segredo1", "novasenha");
                    // Once the password has changed, the old one is no longer accepted even for a
                    // further change.
                    Assert.Equal("A senha atual está incorreta.", Assert.Throws<InvalidOperationException>(() => Account.ChangePassword("segredo1", "outra1")).Message);
                    // The token is read before Logout so it can still be looked up in the server's
                    // token store afterwards.
                    string token = Account.Token;
                    Assert.Contains(token, server.Store("tokens"));
                    // Signing out also drops this PC's licence key and ends the session on the server.
                    MachineId.SaveKey("NVX-QUALQUER");
                    Account.Logout();
                    Assert.False(Account.LoggedIn);
                    Assert.False(File.Exists(KeyFile));
                    Assert.DoesNotContain(token, server.Store("tokens"));

                    // The old password fails at login as well, and a failed login leaves the
                    // client signed out.
                    Assert.Equal("E-mail ou senha incorretos.", Assert.Throws<InvalidOperationException>(() => Account.Login(email, "segredo1")).Message);
                    Assert.False(Account.LoggedIn);
                    // The new password signs in, and the returned account carries the name given
                    // at registration.
                    Assert.Equal("Ana", Account.Login(email, "novasenha").Name);
                    Assert.True(Account.LoggedIn);
                }
                finally { SignOut(); }
        }

        [Fact]
        public void NameAndPhotoFollowTheAccountToAnotherPc()
        {
            // The photo is kept as a data URI string and must come back character for character.
            string email = NewEmail(), photo = "data:image/png;base64,iVBORw0KGgo=";
            using (StandIn.Start())
                try
                {
                    Account.Register("Ana", email, "segredo1", "");
                    // The name is saved with surrounding spaces; the login below expects it
                    // trimmed.
                    Account.SaveProfile("  Bia Souza ", photo);
                    // Another PC: signed in with nothing cached.
                    SignOut();
                    var acc = Account.Login(email, "segredo1");
                    Assert.Equal("Bia Souza", acc.Name);
                    Assert.True(acc.HasAvatar);
                    // Login only reports that a photo exists; the image itself arrives through
                    // SyncAvatar, which also raises Version.
                    Assert.Null(Account.CachedAvatar);
                    int version = Account.Version;
                    Account.SyncAvatar();
                    Assert.Equal(photo, Account.CachedAvatar);
                    Assert.True(Account.Version > version);

                    // With both values null and the third argument true, the photo is removed: the
                    // local avatar file is deleted and a fresh login reports none.
                    Account.SaveProfile(null, null, true);
                    Assert.False(File.Exists(AvatarFile));
                    Assert.False(Account.Login(email, "segredo1").HasAvatar);
                }
                finally { SignOut(); }
        }

        [Fact]
        public void TheCloudBackupIsSavedAndReadBack()
        {
            using (StandIn.Start())
                try
                {
                    Account.Register("Ana", NewEmail(), "segredo1", "");
                    // Item1 holds the backup data, and a new account has none.
                    Assert.Null(Account.LoadBackup().Item1);
                    // The data mixes a newline, a tab, quotes and backslashes to prove they
                    // survive the round trip unchanged.
                    string data = "tema=escuro\nnota=\"A+\"\tC:\\Jogos";
                    string at = Account.SaveBackup(data);
                    // LoadBackup must return the same data, the timestamp SaveBackup returned, and
                    // the name of the machine that saved it.
                    Assert.Equal(Tuple.Create(data, at, Environment.MachineName), Account.LoadBackup());
                }
                finally { SignOut(); }
        }

        [Fact]
        public void PingSendsUsageAndErrorsAndOnlyAStoredPingClearsThem()
        {
            // A unique mark, so the test finds its own error among anything else already queued.
            string mark = "ServerTests " + Guid.NewGuid().ToString("N");
            // Usage and one error are recorded before any ping, so both sit in the queue.
            Usage.Page("ServerTests");
            Log.Error(mark);
            // The server address variable is saved here so the finally block can put it back
            // whatever fails.
            string before = Environment.GetEnvironmentVariable("IXSALIO_SERVER");
            try
            {
                // Nobody listening: the errors stay queued for the next ping.
                Environment.SetEnvironmentVariable("IXSALIO_SERVER", "http://127.0.0.1:1");
                // Ping must not throw when the connection fails.
                Online.Ping("teste");
                Assert.Contains(mark, Usage.PendingErrorsJson());
            }
            finally { Environment.SetEnvironmentVariable("IXSALIO_SERVER", before); }
            // With the server up, the same queued error must now be sent.
            using (var server = StandIn.Start())
            {
                Online.Ping("teste");
                string stored = server.Store("pings");
                Assert.Contains(mark, stored);
                // Page usage is stored under the page name, written with this exact key and
                // spacing.
                Assert.Contains("\"ServerTests\": ", stored);
                Assert.Contains("\"kind\": \"teste\"", stored);
                // The queue is emptied only after a ping the server has stored.
                Assert.DoesNotContain(mark, Usage.PendingErrorsJson());
            }
        }

        [Fact]
        public void TheUpdateCheckFindsNothingAndAnOfferedUpdateIsRefusedAtItsSignature()
        {
            // A plain server offers no update, so CheckUpdate returns null.
            using (StandIn.Start()) Assert.Null(Online.CheckUpdate());
            // The extra arguments make the server offer version 9.9.9.
            using (StandIn.Start("--offer-update", "9.9.9"))
            {
                var u = Online.CheckUpdate();
                Assert.Equal("9.9.9", u.Version);
                var progress = new List<int>();
                // progress.Add collects each percentage reported during the download.
                var ex = Assert.Throws<InvalidOperationException>(() => Online.DownloadAndInstall(u, progress.Add));
                Assert.Equal("A atualização não tem a assinatura da Cylelix. Por segurança, não foi instalada.", ex.Message);
                // Fully downloaded with the right SHA-256, yet nothing written.
                Assert.Contains(100, progress);
                // Neither the replacement file beside the running executable nor the update script
                // in the temp folder may exist after the refusal.
                Assert.False(File.Exists(Process.GetCurrentProcess().MainModule.FileName + ".new"));
                Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "cylelix-update.cmd")));
            }
        }
    }
}
