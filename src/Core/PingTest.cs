/*
 * Measures round-trip latency from this machine to a fixed list of game and reference servers. Run
 * resolves the host to an IPv4 address and times up to Samples attempts with ICMP echo. It falls
 * back to timing TCP connects when ICMP gets no replies or the target is TcpOnly. It then computes
 * average, minimum, maximum and jitter, and stores the average under "ping."+Id in Settings. The
 * previous stored average is read first, so callers can show the before and after.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace Cylelix.Core
{
    /// <summary>
    /// Mede a latência real até cada servidor. O ping normal costuma ser bloqueado pelo
    /// antivírus/roteador, então o teste cai para uma conexão TCP quando o ICMP não
    /// funciona. Guarda a última média nas configurações para comparar o antes e o depois.
    /// </summary>
    public static class PingTest
    {
        /// <summary>
        /// Used both as the number reported as sent and as the loss count when a run gives up
        /// entirely.
        /// </summary>
        public const int Samples = 10;

        /// <summary>
        /// TcpOnly targets skip ICMP altogether, and TcpPort is the port whose connect time is
        /// measured after a fallback.
        /// </summary>
        public static readonly List<PingTarget> Targets = new List<PingTarget>
        {
            new PingTarget { Id = "riot", Name = "Riot Games — Brasil", Games = "League of Legends, Valorant", Host = "104.160.152.3", TcpPort = 80 },
            new PingTarget { Id = "epic", Name = "Epic Games — São Paulo", Games = "Fortnite", Host = "ping-sao.ds.on.epicgames.com" },
            new PingTarget { Id = "aws", Name = "AWS — São Paulo", Games = "Apex, Warzone, Rainbow Six e outros", Host = "dynamodb.sa-east-1.amazonaws.com", TcpOnly = true },
            new PingTarget { Id = "google", Name = "Google (referência)", Games = "Mostra a qualidade geral da sua internet", Host = "8.8.8.8", TcpPort = 53 },
            new PingTarget { Id = "cloudflare", Name = "Cloudflare (referência)", Games = "Mostra a qualidade geral da sua internet", Host = "1.1.1.1" },
        };

        public static PingResult Run(PingTarget t, Action<string> progress = null)
        {
            // Previous is read before Save runs further down, so it holds the last run's average
            // rather than this one's.
            var r = new PingResult { Target = t, Previous = Last(t.Id) };
            IPAddress ip;
            // Any failure here, such as a DNS timeout, a DNS error or no IPv4 address, is reported
            // as every sample lost with no timings.
            try { ip = Resolve(Online.Probe(t.Host)); }
            catch { r.Sent = Samples; r.Lost = Samples; r.Method = "endereço não encontrado"; return r; }

            var tempos = new List<double>();
            bool usaTcp = t.TcpOnly;
            if (!usaTcp)
            {
                int falhas;
                tempos = IcmpSeries(ip, Samples, out falhas);
                // The ICMP loss count is discarded in this case; Sent and Lost are then taken from
                // the TCP series.
                if (tempos.Count == 0) usaTcp = true; // ICMP bloqueado: muda o método, não o resultado
                else { r.Sent = Samples; r.Lost = falhas; r.Method = "ping"; }
            }
            if (usaTcp)
            {
                int falhas;
                tempos = TcpSeries(ip, t.TcpPort, Samples, out falhas);
                r.Sent = Samples; r.Lost = falhas; r.Method = "conexão TCP";
            }

            // Resposta impossivelmente rápida = algo no caminho respondeu pelo servidor.
            // É proxy, antivírus ou VPN interceptando — não use isso para decidir nada.
            if (usaTcp && tempos.Count > 0 && tempos.Average() < 2)
            {
                // Returns before Avg is set and before Save, so an intercepted run never replaces
                // the stored average that later runs compare against.
                r.Intercepted = true;
                r.Method = "interceptado por proxy ou antivírus";
                return r;
            }

            // With no successful samples, Avg, Min, Max and Jitter stay unset and the stored
            // average is left as it was.
            if (tempos.Count > 0)
            {
                r.Avg = tempos.Average();
                r.Min = tempos.Min();
                r.Max = tempos.Max();
                double s = 0;
                // Jitter is the mean absolute difference between consecutive successful samples;
                // for 20, 24 and 22 ms it is (4 + 2) / 2 = 3 ms. Lost samples are skipped, so
                // neighbours in the list may not be consecutive attempts.
                for (int i = 1; i < tempos.Count; i++) s += Math.Abs(tempos[i] - tempos[i - 1]);
                r.Jitter = tempos.Count > 1 ? s / (tempos.Count - 1) : 0;
                Save(t.Id, r.Avg.Value);
            }
            return r;
        }

        static IPAddress Resolve(string host)
        {
            IPAddress direto;
            // A literal address skips DNS entirely.
            if (IPAddress.TryParse(host, out direto)) return direto;
            var tarefa = Dns.GetHostAddressesAsync(host);
            // DNS gets 4 seconds; the TimeoutException, like any lookup error, is caught by Run.
            if (!tarefa.Wait(4000)) throw new TimeoutException();
            // Only IPv4 addresses are taken; First throws when the host has none.
            return tarefa.Result.First(a => a.AddressFamily == AddressFamily.InterNetwork);
        }

        static List<double> IcmpSeries(IPAddress ip, int n, out int lost)
        {
            var ok = new List<double>();
            lost = 0;
            using (var p = new Ping())
            {
                var buf = new byte[32];
                for (int i = 0; i < n; i++)
                {
                    try
                    {
                        // Each echo uses a 32-byte payload, a 1500 ms timeout, TTL 64 and the
                        // don't-fragment flag.
                        var rep = p.Send(ip, 1500, buf, new PingOptions(64, true));
                        // RoundtripTime is in whole milliseconds, so a reply reported as 0 is
                        // stored as 0.5 ms and still gives a positive average.
                        if (rep.Status == IPStatus.Success) ok.Add(Math.Max((double)rep.RoundtripTime, 0.5));
                        else lost++;
                    }
                    catch { lost++; }
                    // After three attempts with no reply, the series stops and reports all n as
                    // lost, even though only three were sent.
                    if (i == 2 && ok.Count == 0) { lost = n; return ok; } // 3 seguidas: ICMP está bloqueado
                    // The 120 ms pause also follows the last sample, so a full run sleeps 1.2 s in
                    // addition to the reply times.
                    Thread.Sleep(120);
                }
            }
            return ok;
        }

        static List<double> TcpSeries(IPAddress ip, int port, int n, out int lost)
        {
            var ok = new List<double>();
            lost = 0;
            for (int i = 0; i < n; i++)
            {
                double? ms = TcpOnce(ip, port);
                if (ms.HasValue) ok.Add(ms.Value); else lost++;
                // Same early stop as the ICMP series: three failed connects in a row mark all n
                // samples as lost.
                if (i == 2 && ok.Count == 0) { lost = n; return ok; }
                Thread.Sleep(120);
            }
            return ok;
        }

        static double? TcpOnce(IPAddress ip, int port)
        {
            using (var s = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
            {
                s.NoDelay = true;
                // The timer covers BeginConnect through EndConnect, which is the TCP handshake
                // with the server.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    var a = s.BeginConnect(new IPEndPoint(ip, port), null, null);
                    // A connect that takes longer than 2 seconds counts as lost; the using block
                    // closes the pending socket.
                    if (!a.AsyncWaitHandle.WaitOne(2000)) return null;
                    s.EndConnect(a);
                    sw.Stop();
                    return Math.Max(sw.Elapsed.TotalMilliseconds, 0.5);
                }
                catch { return null; }
            }
        }

        static double? Last(string id)
        {
            double v;
            // The value is parsed with the invariant culture to match Save; a missing or
            // unparsable entry gives null.
            return double.TryParse(Settings.Get("ping." + id, null), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v) ? (double?)v : null;
        }

        static void Save(string id, double avg)
        {
            // The value is rounded to one decimal with the invariant culture, so 23.46 is stored
            // as "23.5" and comes back that way as Previous.
            Settings.Set("ping." + id, avg.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
