using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Cylelix.Core
{
    /// <summary>
    /// Ferramentas de rede da página "Rede": troca e teste do DNS, limpeza do cache DNS e
    /// redefinição da rede, com as ferramentas do próprio Windows (netsh e ipconfig). O DNS de
    /// antes da primeira troca fica no backup (chaves "dns4:conexão") para voltar depois.
    /// </summary>
    public static class NetTools
    {
        public sealed class Provider
        {
            public string Name;
            public bool IsAuto;
            public string[] V4;
            public double? LastMs;   // último teste; null = não testado ou sem resposta
        }

        /// <summary>O primeiro é o automático: o DNS que a própria internet entrega.</summary>
        public static readonly List<Provider> Providers = new List<Provider>
        {
            new Provider { Name = "Automático", IsAuto = true },
            new Provider { Name = "Cloudflare", V4 = new[] { "1.1.1.1", "1.0.0.1" } },
            new Provider { Name = "Google", V4 = new[] { "8.8.8.8", "8.8.4.4" } },
            new Provider { Name = "Quad9", V4 = new[] { "9.9.9.9", "149.112.112.112" } },
            new Provider { Name = "OpenDNS", V4 = new[] { "208.67.222.222", "208.67.220.220" } },
        };

        const string BackupPrefix = "dns4:";
        const string TestName = "www.google.com";

        /// <summary>
        /// A null adapter means every active connection (up, with a gateway); a name picks that
        /// connection only.
        /// </summary>
        static List<NetworkInterface> Adapters(string adapter)
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(n => adapter != null ? n.Name == adapter :
                n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel && n.GetIPProperties().GatewayAddresses.Count > 0).ToList();
        }

        /// <summary>
        /// The DNS typed into the connection by hand; "" when it comes from the network (DHCP).
        /// </summary>
        static string StaticDns(NetworkInterface n)
        {
            return (Reg.Get(Hive.HKLM, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + n.Id, "NameServer") as string ?? "").Trim();
        }

        static void Run(string exe, string args, Action<string> log = null)
        {
            if (log != null) log("> " + exe.Replace(".exe", "") + " " + args);
            var r = Shell.Run(Shell.Exe(exe), args, log, 60000);
            if (!r.Ok) throw new InvalidOperationException("O Windows recusou o comando \"" + exe.Replace(".exe", "") + " " + args + "\" (código " + r.ExitCode + "). " + r.Output.Trim());
        }

        /// <summary>
        /// No servers hands the connection's DNS back to the network; otherwise the first is the
        /// primary and the rest follow in order.
        /// </summary>
        static void Apply(string adapter, string[] servers)
        {
            string name = "name=\"" + adapter + "\"";
            if (servers == null || servers.Length == 0) { Run("netsh.exe", "interface ipv4 set dnsservers " + name + " source=dhcp"); return; }
            Run("netsh.exe", "interface ipv4 set dnsservers " + name + " source=static address=" + servers[0] + " register=primary validate=no");
            for (int i = 1; i < servers.Length; i++)
                Run("netsh.exe", "interface ipv4 add dnsservers " + name + " address=" + servers[i] + " index=" + (i + 1) + " validate=no");
        }

        public static void SetDns(string adapter, string[] servers)
        {
            var nics = Adapters(adapter);
            if (nics.Count == 0) throw new InvalidOperationException("Nenhuma conexão de rede ativa encontrada.");
            foreach (var n in nics)
            {
                // Only the DNS from before the first change is kept, so undo always goes back to it.
                Backup.StoreIfAbsent(BackupPrefix + n.Name, StaticDns(n));
                Apply(n.Name, servers);
            }
            string title = servers == null ? "DNS automático (o da sua internet)" : "DNS trocado para " + NameOf(servers[0]);
            History.Add("dns", servers == null ? "auto" : string.Join(",", servers), title, string.Join(", ", nics.Select(n => n.Name)));
            Log.Info(title);
        }

        public static void RestoreOriginalDns()
        {
            var keys = Backup.Keys.Where(k => k.StartsWith(BackupPrefix, StringComparison.OrdinalIgnoreCase)).ToList();
            if (keys.Count == 0) return;
            foreach (var k in keys)
            {
                string v;
                if (!Backup.TryGet(k, out v)) continue;
                Apply(k.Substring(BackupPrefix.Length), v.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
                Backup.Remove(k);
            }
            // "orig" marks the way back, which the history never offers to undo.
            History.Add("dns", "orig", "DNS original restaurado", string.Join(", ", keys.Select(k => k.Substring(BackupPrefix.Length))));
            Log.Info("DNS original restaurado");
        }

        public static void FlushDns()
        {
            Run("ipconfig.exe", "/flushdns");
            Log.Info("Cache DNS limpo");
        }

        /// <summary>
        /// Resets Winsock and the TCP/IP stack and empties the DNS cache; the reset takes effect after
        /// a restart.
        /// </summary>
        public static void ResetNetwork(Action<string> log)
        {
            Run("netsh.exe", "winsock reset", log);
            Run("netsh.exe", "int ip reset", log);
            Run("ipconfig.exe", "/flushdns", log);
            Log.Info("Rede redefinida");
        }

        public static string CurrentDnsServer()
        {
            var ip = Adapters(null).SelectMany(n => n.GetIPProperties().DnsAddresses).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return ip == null ? null : ip.ToString();
        }

        static string NameOf(string server)
        {
            var p = Providers.FirstOrDefault(x => !x.IsAuto && x.V4.Contains(server));
            return p != null ? p.Name : server;
        }

        public static string CurrentProviderName()
        {
            string cur = CurrentDnsServer();
            if (cur == null) return "—";
            string name = NameOf(cur);
            // A server that is not on the list is the one the network (router or provider) hands out.
            return name != cur ? name : Providers[0].Name + " (" + cur + ")";
        }

        /// <summary>
        /// Time in ms of one DNS query (type A for TestName) to the server, the best of three; null
        /// when it does not answer within 2 s. IXSALIO_PROBE (see Online.Probe; "ip" or "ip:porta")
        /// sends every query to that server instead, e.g. one on this machine.
        /// </summary>
        public static double? MeasureDns(string server)
        {
            try
            {
                string target = Online.Probe(server);
                int colon = target.LastIndexOf(':');
                var ep = colon > 0 && target.IndexOf(':') == colon
                    ? new IPEndPoint(IPAddress.Parse(target.Substring(0, colon)), int.Parse(target.Substring(colon + 1)))
                    : new IPEndPoint(IPAddress.Parse(target), 53);
                var rnd = new Random();
                double? best = null;
                using (var udp = new UdpClient(ep.AddressFamily))
                {
                    udp.Client.ReceiveTimeout = 2000;
                    udp.Connect(ep);
                    for (int i = 0; i < 3; i++)
                    {
                        byte[] q = Query((ushort)rnd.Next(65536));
                        var sw = Stopwatch.StartNew();
                        udp.Send(q, q.Length);
                        IPEndPoint from = null;
                        byte[] r;
                        // A reply to another query (different id) or one that is not a response is
                        // skipped; the timeout ends the wait.
                        do r = udp.Receive(ref from);
                        while (r.Length < 12 || r[0] != q[0] || r[1] != q[1] || (r[2] & 0x80) == 0);
                        double ms = sw.Elapsed.TotalMilliseconds;
                        // A server that refuses or fails the query does not count as answering.
                        if ((r[3] & 0x0F) != 0) return null;
                        if (best == null || ms < best) best = ms;
                    }
                }
                return Math.Round(best.Value, 1);
            }
            catch { return null; }
        }

        /// <summary>
        /// Header (id, recursion desired, one question) followed by the name as length-prefixed
        /// labels, type A and class IN.
        /// </summary>
        static byte[] Query(ushort id)
        {
            var b = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (var label in TestName.Split('.')) { b.Add((byte)label.Length); b.AddRange(Encoding.ASCII.GetBytes(label)); }
            b.AddRange(new byte[] { 0, 0, 1, 0, 1 });
            return b.ToArray();
        }
    }
}
