using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cylelix.Core;
using Cylelix.UI.Pages;
using Xunit;
using static IxsaLio.Tests.Gui;

namespace IxsaLio.Tests
{
    public class NetworkTests
    {
        // The netsh.exe and ipconfig.exe stand-ins of stubs/bin (first on PATH) log each call as
        // "tool args" to calls.log in the folder IXSALIO_STUBS names.
        static string Tools()
        {
            string dir = Path.Combine(Path.GetTempPath(), "net-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("IXSALIO_STUBS", dir);
            return dir;
        }

        static void Untools(string dir)
        {
            Environment.SetEnvironmentVariable("IXSALIO_STUBS", null);
            Directory.Delete(dir, true);
        }

        static string[] Logged(string dir)
        {
            string f = Path.Combine(dir, "calls.log");
            return File.Exists(f) ? File.ReadAllLines(f) : new string[0];
        }

        [Fact]
        public void MeasureDnsTimesARealAnswerAndGivesNullWithoutOne()
        {
            int port;
            byte[] asked = null;
            try
            {
                using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    server.Client.ReceiveTimeout = 5000;
                    port = ((IPEndPoint)server.Client.LocalEndPoint).Port;
                    Environment.SetEnvironmentVariable("IXSALIO_PROBE", "127.0.0.1:" + port);
                    var responder = Task.Run(() =>
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            IPEndPoint from = null;
                            byte[] q = server.Receive(ref from);
                            asked = q;
                            var r = (byte[])q.Clone();
                            r[2] = 0x81; r[3] = 0x80;   // a response, no error
                            server.Send(r, r.Length, from);
                        }
                    });
                    double? ms = NetTools.MeasureDns("1.1.1.1");
                    Assert.True(responder.Wait(5000));
                    Assert.True(ms.HasValue && ms >= 0 && ms < 2000);
                    // One question, recursion desired, type A class IN.
                    Assert.Equal(new byte[] { 1, 1, 1, 1 }, new[] { asked[2], asked[5], asked[asked.Length - 3], asked[asked.Length - 1] });
                }
                // The same port with nobody answering.
                Assert.Null(NetTools.MeasureDns("1.1.1.1"));
            }
            finally { Environment.SetEnvironmentVariable("IXSALIO_PROBE", null); }
        }

        [Fact]
        public void SetDnsRecordsItsHistoryEntryAndRestoreOriginalDnsPutsItBack()
        {
            string dir = Tools();
            try
            {
                Backup.Remove("dns4:lo");
                var start = DateTime.Now;
                NetTools.SetDns("lo", new[] { "1.1.1.1", "1.0.0.1" });
                Assert.Contains(History.Read(50), e => e.Kind == "dns" && e.Ref == "1.1.1.1,1.0.0.1" && e.When >= start);
                // No DNS typed in by hand before: the way back is the network's DNS.
                Assert.True(Backup.TryGet("dns4:lo", out string orig));
                Assert.Equal("", orig);

                NetTools.RestoreOriginalDns();
                Assert.False(Backup.TryGet("dns4:lo", out _));
                Assert.Contains(History.Read(50), e => e.Kind == "dns" && e.Ref == "orig" && e.When >= start);
                Assert.Equal(new[]
                {
                    "netsh.exe interface ipv4 set dnsservers name=lo source=static address=1.1.1.1 register=primary validate=no",
                    "netsh.exe interface ipv4 add dnsservers name=lo address=1.0.0.1 index=2 validate=no",
                    "netsh.exe interface ipv4 set dnsservers name=lo source=dhcp",
                }, Logged(dir).Where(l => l.Contains("name=lo ")));
            }
            finally { Untools(dir); Backup.Remove("dns4:lo"); }
        }

        [Fact]
        public void WhenWindowsRefusesTheDnsChangeSetDnsThrowsAndRecordsNothing()
        {
            // netsh refuses an address that is not IPv4.
            string dir = Tools();
            try
            {
                var start = DateTime.Now;
                Assert.Throws<InvalidOperationException>(() => NetTools.SetDns("lo", new[] { "9.9.9.999", "149.112.112.112" }));
                Assert.DoesNotContain(History.Read(50), e => e.Kind == "dns" && e.Ref == "9.9.9.999,149.112.112.112" && e.When >= start);
                Assert.Single(Logged(dir));
            }
            finally { Untools(dir); Backup.Remove("dns4:lo"); }
        }

        [Fact]
        public void ResetNetworkResetsWinsockAndTcpIpAndFlushesTheDnsCache()
        {
            string dir = Tools();
            try
            {
                var log = new System.Collections.Generic.List<string>();
                NetTools.ResetNetwork(log.Add);
                Assert.Equal(new[] { "netsh.exe winsock reset", "netsh.exe int ip reset", "ipconfig.exe /flushdns" }, Logged(dir));
                Assert.Equal(3, log.Count(l => l.StartsWith("> ")));
            }
            finally { Untools(dir); }
        }

        [Fact]
        public void ChoosingADnsOnTheNetworkPageSetsItOnTheActiveConnections()
        {
            // Needs a connection that is up with a gateway (the test command makes one inside its namespace).
            string dir = Tools();
            try
            {
                var start = DateTime.Now;
                using (var page = new NetworkPage())
                {
                    var row = All(page).OfType<ListRow>().First(r => r.Title == "Google");
                    Click(row.Button);
                    // The page awaits the change on this thread's message loop.
                    var until = DateTime.Now.AddSeconds(15);
                    while (DateTime.Now < until && !History.Read(50).Any(e => e.Kind == "dns" && e.Ref == "8.8.8.8,8.8.4.4" && e.When >= start))
                    { Application.DoEvents(); Thread.Sleep(50); }
                }
                Assert.Contains(History.Read(50), e => e.Kind == "dns" && e.Ref == "8.8.8.8,8.8.4.4" && e.When >= start);
                Assert.Contains(Logged(dir), l => l.Contains("source=static address=8.8.8.8"));
            }
            finally { NetTools.RestoreOriginalDns(); Untools(dir); }
        }
    }
}
