using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Cylelix.Core
{
    // Teste de FPS de verdade: o jogador arma, joga normalmente, e ao fim de 60s
    // sabe a média, o pior 5% e o máximo.
    public static class FpsTest
    {
        public const int Seconds = 60;
        private static readonly object Lock = new object();
        /// <summary>
        /// Null means no test is running, and Active and SecondsLeft depend on that.
        /// </summary>
        private static List<int> _samples;    // leituras válidas (>0)
        private static DateTime _start;
        private static string _game, _exe;
        private static int _warm;             // segundos seguidos com FPS lido
        private static FpsTestResult _justDone;   // o último, pra tela confirmar
        private static DateTime _doneAt;

        public static event Action<FpsTestResult> Done;

        public static bool Armed
        {
            get { return Settings.Get("fpsteste.armado", "0") == "1"; }
            // Disarming also clears the warm-up count.
            set { Settings.Set("fpsteste.armado", value ? "1" : "0"); if (!value) _warm = 0; }
        }
        public static bool Active { get { lock (Lock) return _samples != null; } }
        public static int SecondsLeft { get { lock (Lock) return _samples == null ? 0 : Math.Max(0, Seconds - _samples.Count); } }
        public static FpsTestResult Recent
        {
            get
            {
                // A finished result is offered for 8s only.
                lock (Lock)
                    return (_justDone != null && (DateTime.Now - _doneAt).TotalSeconds < 8) ? _justDone : null;
            }
        }

        // Cancela o teste em curso; senão, com jogo aberto, começa na hora.
        public static string Toggle()
        {
            lock (Lock)
            {
                // Cancelling only discards the samples. Armed keeps its value.
                if (_samples != null) { _samples = null; Log.Info("Teste de FPS cancelado"); return "cancelado"; }
                var cur = GameMode.Current;
                if (cur == null) return "sem jogo";
                // A manual start skips the 90s warm-up.
                Begin(cur);
                return "começou";
            }
        }

        private static void Begin(GameSession cur)
        {
            _samples = new List<int>(); _start = DateTime.Now;
            _game = cur.Game; _exe = cur.Exe; _warm = 0;
            Log.Info("Teste de FPS começou: " + cur.Game);
        }

        // 1 vez por segundo, durante o jogo. 0 = não deu leitura.
        public static void Feed(int fps)
        {
            FpsTestResult done = null;
            lock (Lock)
            {
                var cur = GameMode.Current;
                // With no game open, a running test is dropped without a result.
                if (cur == null) { _samples = null; _warm = 0; return; }
                if (_samples == null)
                {
                    if (!Armed) return;
                    // Armado com o jogo aberto: começa só depois de 90s seguidos
                    // lendo FPS, não antes.
                    _warm = fps > 0 ? _warm + 1 : 0;
                    if (_warm >= 90) Begin(cur);
                    return;
                }
                // Zero readings are not stored and don't advance SecondsLeft, but the 180s clock
                // still runs.
                if (fps > 0) _samples.Add(fps);
                // FINAL: 60 leituras, ou 3 min de relógio (jogo que não lê FPS não
                // pode deixar o teste armado pra sempre).
                if (_samples.Count >= Seconds || (DateTime.Now - _start).TotalSeconds >= 180)
                {
                    // Sorting ascending lets an index act as a percentile: with 60 readings the
                    // worst 5% is sorted[3], the fourth lowest, and with 30 it is sorted[1].
                    var sorted = _samples.OrderBy(x => x).ToList();
                    _samples = null;
                    // Under 30 valid readings, nothing is saved and Armed stays on, so the 90s
                    // warm-up starts over.
                    if (sorted.Count >= 30)
                    {
                        done = new FpsTestResult
                        {
                            Game = _game, Exe = _exe, When = DateTime.Now,
                            Seconds = sorted.Count,
                            Avg = (int)Math.Round(sorted.Average()),
                            Low = sorted[(int)(sorted.Count * 0.05)],   // pior 5% = o FPS mínimo decente
                            Max = sorted[sorted.Count - 1],
                            Label = AnyCylelixChange() ? "depois" : "antes",
                        };
                        Save(done); Armed = false; _justDone = done; _doneAt = DateTime.Now;
                        Log.Info(string.Format("Teste de FPS: {0} média {1} · pior 5% {2}", done.Game, done.Avg, done.Low));
                    }
                }
            }
            // Raised after the lock is released. Handler exceptions are swallowed so the
            // per-second caller never fails.
            if (done != null) { try { Done?.Invoke(done); } catch { } }
        }

        // "depois do Cylelix" só existe se ele mexeu em algo de fato — o teste pode
        // ter sido feito antes do primeiro tweak.
        private static bool AnyCylelixChange()
        {
            try
            {
                // If history can't be read, the test counts as "depois".
                return History.Read(600).Any(e => e.Kind == "tweak-on") || Measurements.Load().Count > 0;
            }
            catch { return true; }
        }

        private static string FilePath { get { return Path.Combine(Brand.DataDir, "fpsteste.csv"); } }

        private static void Save(FpsTestResult r)
        {
            try
            {
                var rows = File.Exists(FilePath) ? File.ReadAllLines(FilePath, Encoding.UTF8).ToList() : new List<string>();
                // The timestamp is written in round-trip "o" format, and Delete matches on that
                // exact text.
                rows.Add(string.Join(";", r.Game.Replace(";", ","), r.Exe ?? "", r.When.ToString("o"),
                                     r.Avg, r.Low, r.Max, r.Seconds, r.Label));
                // Only the newest 200 rows are kept.
                File.WriteAllLines(FilePath, rows.Skip(Math.Max(0, rows.Count - 200)), Encoding.UTF8);
            }
            catch (Exception e) { Log.Warn("Salvar teste de FPS: " + e.Message); }
        }

        public static List<FpsTestResult> All()
        {
            var list = new List<FpsTestResult>();
            try
            {
                if (!File.Exists(FilePath)) return list;
                foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    var p = line.Split(';');
                    // Short lines are skipped. A parse error stops the read and returns the rows
                    // read so far.
                    if (p.Length < 8) continue;
                    list.Add(new FpsTestResult
                    {
                        Game = p[0], Exe = p[1], When = DateTime.Parse(p[2], null, System.Globalization.DateTimeStyles.RoundtripKind),
                        Avg = int.Parse(p[3]), Low = int.Parse(p[4]), Max = int.Parse(p[5]),
                        Seconds = int.Parse(p[6]), Label = p[7],
                    });
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Removes every row whose third field equals when exactly.
        /// </summary>
        public static void Delete(string when)
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                File.WriteAllLines(FilePath, File.ReadAllLines(FilePath, Encoding.UTF8)
                                   .Where(l => l.Split(';').ElementAtOrDefault(2) != when), Encoding.UTF8);
            }
            catch { }
        }

        public static void Clear() { try { File.Delete(FilePath); } catch { } }
    }
}
