/*
 * Measures latency at rest and again while the link is saturated, first by download and then by
 * upload, and grades how much the ping rises. Run executes three phases in a fixed order. It
 * gathers idle samples with PingFor, then calls Loaded twice, once with Download and once with
 * Upload. Loaded starts Streams tasks that share one cancellation token and keep transferring
 * until it fires. Meanwhile the calling thread samples ping for PhaseMs. Probe times ICMP first
 * and falls back to a TCP connect, and the grade is stored with Settings and read back by
 * LastGrade.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Cylelix.Core {
  // Teste de lag embutido (estilo Waveform bufferbloat / Cloudflare "AIM"):
  // mede o ping em repouso e o ping com a internet cheia (download + upload),
  // e diz o quanto a conexão "engasga" quando alguém mais está usando a rede.
  public static class Bufferbloat {
    private static string PingHost { get { return Online.Probe("1.1.1.1"); } }
    private static string DownUrl { get { return Online.Probe("https://speed.cloudflare.com/__down?bytes=50000000"); } }
    private static string UpUrl { get { return Online.Probe("https://speed.cloudflare.com/__up"); } }
    /// <summary>
    /// Each loaded phase samples for 9 s, and the first 2 s are dropped as warm-up, so about 7 s of
    /// samples count.
    /// </summary>
    private const int PhaseMs = 9000;
    private const int Streams = 4;

    public static string LastGrade { get { return Settings.Get("bloat.nota", ""); } }

    /// <summary>
    /// Returns the round trip in ms, at least 1, or null when both the ICMP and the TCP attempt
    /// fail or take longer than 1200 ms.
    /// </summary>
    static double? Probe() {
      try {
        using (var pg = new Ping()) {
          var r = pg.Send(PingHost, 1200);
          if (r.Status == IPStatus.Success) return Math.Max(1, r.RoundtripTime);
        }
      } catch { }
      // ICMP pode estar bloqueado: cai pra latência de handshake TCP
      try {
        var sw = Stopwatch.StartNew();
        using (var c = new TcpClient()) {
          // A connect that has not finished within 1200 ms gives null instead of a sample, and the
          // measured time includes creating the TcpClient.
          if (!c.ConnectAsync(PingHost, 443).Wait(1200) || !c.Connected) return null;
        }
        return Math.Max(1, sw.Elapsed.TotalMilliseconds);
      } catch { return null; }
    }

    /// <summary>
    /// Returns 0 for an empty list. For example, {30,10,20,40} sorts to give (20+30)/2 = 25, and
    /// {5,9,7} gives 7.
    /// </summary>
    static double Median(List<double> v) {
      if (v.Count == 0) return 0;
      var s = v.OrderBy(x => x).ToList();
      return s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2.0;
    }

    /// <summary>
    /// Samples until ms elapses or stop is cancelled, sleeping 180 ms after each probe. A probe
    /// that times out stretches the gap to about 1.4 s, so the 3000 ms idle phase yields at most
    /// about 16 samples.
    /// </summary>
    static List<double> PingFor(int ms, CancellationToken stop, int warmMs = 0) {
      var samples = new List<double>();
      var sw = Stopwatch.StartNew();
      while (sw.ElapsedMilliseconds < ms && !stop.IsCancellationRequested) {
        var p = Probe();
        // Elapsed time is checked after the probe returns, so a probe that started during warm-up
        // but finished after it still counts.
        if (p != null && sw.ElapsedMilliseconds >= warmMs) samples.Add(p.Value);
        Thread.Sleep(180);
      }
      return samples;
    }

    // Download sem parar até cancelar; retorna bytes recebidos
    static long Download(CancellationToken stop) {
      long total = 0;
      var buf = new byte[65536];
      while (!stop.IsCancellationRequested) {
        HttpWebRequest req = null;
        try {
          req = (HttpWebRequest)WebRequest.Create(DownUrl);
          req.UserAgent = "IxsaLio";
          req.Timeout = 14000;
          // Aborting on cancel unblocks a pending GetResponse or Read instead of waiting out the
          // 14 s timeout.
          using (var reg = stop.Register(() => { try { req.Abort(); } catch { } }))
          using (var resp = req.GetResponse())
          using (var st = resp.GetResponseStream()) {
            int n;
            // When a response ends, the outer loop opens a new request, so the download keeps
            // going for the whole phase.
            while (!stop.IsCancellationRequested && (n = st.Read(buf, 0, buf.Length)) > 0)
              Interlocked.Add(ref total, n);
          }
        } catch { if (!stop.IsCancellationRequested) Thread.Sleep(200); }
      }
      return total;
    }

    // Upload sem parar até cancelar; retorna bytes enviados
    static long Upload(CancellationToken stop) {
      long total = 0;
      var buf = new byte[65536];
      // The random payload is filled once and reused for every chunk.
      new Random().NextBytes(buf);
      while (!stop.IsCancellationRequested) {
        HttpWebRequest req = null;
        try {
          req = (HttpWebRequest)WebRequest.Create(UpUrl);
          req.Method = "POST";
          req.UserAgent = "IxsaLio";
          req.ContentType = "application/octet-stream";
          req.AllowWriteStreamBuffering = false;
          // With buffering off, chunks go out as they are written. 20 MiB is exactly 320 chunks of
          // 64 KiB, so n is always 65536 here.
          req.ContentLength = 20L * 1024 * 1024;
          req.Timeout = 14000;
          using (var reg = stop.Register(() => { try { req.Abort(); } catch { } })) {
            using (var rs = req.GetRequestStream()) {
              long sent = 0;
              while (!stop.IsCancellationRequested && sent < req.ContentLength) {
                int n = (int)Math.Min(buf.Length, req.ContentLength - sent);
                rs.Write(buf, 0, n);
                sent += n;
                Interlocked.Add(ref total, n);
              }
            }
            if (!stop.IsCancellationRequested) {
              // The response is read only after a complete body, and a cancelled upload skips it.
              using (req.GetResponse()) { }
            }
          }
        } catch { if (!stop.IsCancellationRequested) Thread.Sleep(200); }
      }
      return total;
    }

    // Mede ping sob carga com `load`, retorna (ping mediano, mbps)
    static Tuple<double, double> Loaded(Func<CancellationToken, long> load) {
      using (var cts = new CancellationTokenSource()) {
        var sw = Stopwatch.StartNew();
        Task<long>[] tasks = Enumerable.Range(0, Streams).Select(_ => Task.Run(() => load(cts.Token))).ToArray();
        // Uses CancellationToken.None, so sampling always runs the full PhaseMs on the calling
        // thread.
        var pings = PingFor(PhaseMs, CancellationToken.None, 2000); // descarta a "rampa" (2s)
        cts.Cancel();
        double secs = sw.Elapsed.TotalSeconds;
        long total = 0;
        // A timeout or task exception is swallowed, and only tasks that ran to completion are
        // summed below.
        try { Task.WaitAll(tasks, 6000); } catch { }
        foreach (var t in tasks) if (t.Status == TaskStatus.RanToCompletion) total += t.Result;
        double mbps = (total * 8.0 / 1e6) / Math.Max(1, secs);
        // No loaded sample means every probe outlasted its 1200 ms timeout, so the loaded ping is
        // at least that, not the 0 of an empty median.
        return Tuple.Create(pings.Count == 0 ? 1200 : Median(pings), mbps);
      }
    }

    /// <summary>
    /// Blocks the caller for roughly 3 s plus two phases of 9 s each, and each phase can add up to
    /// 6 s of waiting.
    /// </summary>
    public static BloatResult Run() {
      var res = new BloatResult();
      // Fase 1: repouso
      var idleP = PingFor(3000, CancellationToken.None);
      // Fewer than 5 idle replies returns with Ok false and no grade.
      if (idleP.Count < 5) {
        res.Msg = "Sem resposta da internet. Confira a conexão e tente de novo.";
        return res;
      }
      res.Idle = Median(idleP);
      // Fase 2: baixando
      var dn = Loaded(Download);
      res.Down = dn.Item1; res.DownMbps = Math.Round(dn.Item2, 1);
      // Fase 3: enviando
      var up = Loaded(Upload);
      res.Up = up.Item1; res.UpMbps = Math.Round(up.Item2, 1);

      // When neither direction carried traffic, returns ungraded even though Idle, Down and Up are
      // already filled.
      if (res.DownMbps < 0.5 && res.UpMbps < 0.2) {
        res.Msg = "Não deu para ocupar a internet (o servidor de teste não respondeu). Tente de novo em alguns minutos.";
        return res;
      }
      res.Ok = true;
      double d = res.Added;
      // For example, d = 45 grades "B", and d = 5 grades "A".
      res.Grade = d < 5 ? "A+" : d < 30 ? "A" : d < 60 ? "B" : d < 200 ? "C" : d < 400 ? "D" : "F";
      res.Verdict = d < 30 ? "Sua conexão segura bem o tranco: dá para jogar com alguém baixando ou assistindo vídeo na mesma internet."
        : d < 60 ? "Quando a internet enche, o ping sobe uns "+Math.Round(d)+" ms. Dá para jogar, mas pode sentir um lag leve se alguém estiver baixando."
        : "Quando a internet enche, o ping sobe "+Math.Round(d)+" ms. É o famoso lag \"do nada\". Ative o QoS/SQM no roteador (às vezes chamado de \"controle de banda\" ou \"Smart Queue\"), pause downloads e atualizações ao jogar ou use cabo no lugar do Wi-Fi.";
      // Saved only on graded runs, so after a failed run LastGrade still returns the previous
      // grade.
      Settings.Set("bloat.nota", res.Grade);
      Log.Info(string.Format("Teste de lag: parado {0:0} ms · baixando {1:0} ms · enviando {2:0} ms · nota {3}", res.Idle, res.Down, res.Up, res.Grade));
      return res;
    }
  }
}
