/*
 * Saves each game session as a CSV in the "partidas" folder, named by its start time and reduced
 * to at most 240 rows. Each row holds averages of FPS, CpuT, GpuT, Cpu and Gpu. Only the 30 newest
 * files are kept. Load reads a file back as Points, and HeatWarning picks a heat message from peak
 * values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;

namespace Cylelix.Core
{
    /// <summary>Guarda e lê as partidas.</summary>
    public static class SessionLog
    {
        /// <summary>
        /// The folder sits under Brand.DataDir. Clear deletes it whole.
        /// </summary>
        static string Dir { get { return System.IO.Path.Combine(Brand.DataDir, "partidas"); } }

        // Nome = data e hora em que a sessão começou.
        public static string Id(System.DateTime start) { return start.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture); }

        public static void Save(GameSession s)
        {
            try
            {
                List<GameSession.Sample> all = s.Samples();
                // Sessions with fewer than 10 samples are not saved at all.
                if (all.Count < 10) return;   // Menos que isso não serve nem pra comparar.
                int Pts = Math.Min(240, all.Count);   // No máximo 240 pontos por partida.
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < Pts; i++)
                {
                    // Em vez de "a cada X amostras", divide em fatias iguais.
                    int a = i * all.Count / Pts, b = Math.Max(a + 1, (i + 1) * all.Count / Pts);
                    // Each row averages one slice of samples. With 600 samples and 240 rows, the
                    // slices are 0–2, 2–5, 5–7 and so on, alternating sizes 2 and 3 and covering
                    // every sample. With 100 samples, each row is one sample.
                    List<GameSession.Sample> seg = all.Skip(a).Take(b - a).ToList();
                    // Zero FPS samples are left out, and a slice with none above zero writes 0.
                    List<int> fps = seg.Where(q => q.Fps > 0).Select(q => q.Fps).ToList();
                    sb.Append(fps.Count == 0 ? 0 : (int)Math.Round(fps.Average()))
                      .Append(';').Append(PositiveAverage(q => q.CpuT, ref seg))
                      .Append(';').Append(PositiveAverage(q => q.GpuT, ref seg))
                      .Append(';').Append(PositiveAverage(q => q.Cpu, ref seg))
                      .Append(';').Append(PositiveAverage(q => q.Gpu, ref seg)).Append('\n');
                }
                System.IO.Directory.CreateDirectory(Dir);
                // A session starting in the same second as a saved one overwrites it. Retention
                // sorts by name, and the yyyyMMdd-HHmmss names sort in time order, so the 30
                // newest survive.
                System.IO.File.WriteAllText(System.IO.Path.Combine(Dir, Id(s.Start) + ".csv"), sb.ToString(), System.Text.Encoding.ASCII);
                // Guarda as 30 mais recentes.
                foreach (System.IO.FileInfo f in new System.IO.DirectoryInfo(Dir).GetFiles("*.csv").OrderByDescending(x => x.Name).Skip(30))
                    try { f.Delete(); } catch { }
            }
            catch (Exception e) { Log.Warn("Salvar partida: " + e.Message); }
        }

        public static List<Point> Load(string id)
        {
            List<Point> points = new List<Point>();
            try
            {
                // An id that is empty, holds invalid file-name characters or contains ".." returns
                // an empty list, so only files directly in the folder are read.
                if (string.IsNullOrEmpty(id) || id.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0 || id.Contains("..")) return points;
                string f = System.IO.Path.Combine(Dir, id + ".csv");
                if (!System.IO.File.Exists(f)) return points;
                foreach (string ln in System.IO.File.ReadAllLines(f))
                {
                    string[] p = ln.Split(';');
                    // Lines with fewer than five fields are skipped. A number that fails to parse
                    // ends the load through the catch, returning the points read so far.
                    if (p.Length >= 5) points.Add(new Point { Fps = int.Parse(p[0]), CpuT = int.Parse(p[1]), GpuT = int.Parse(p[2]), Cpu = int.Parse(p[3]), Gpu = int.Parse(p[4]) });
                }
            }
            catch { }
            return points;
        }

        public static void Clear() { try { if (System.IO.Directory.Exists(Dir)) System.IO.Directory.Delete(Dir, true); } catch { } }

        public sealed class Point { public int Fps, CpuT, GpuT, Cpu, Gpu; }

        // Frase de cuidado do calor.
        public static string HeatWarning(int cpuMax, int gpuMax)
        {
            // The GPU at 85 °C or more is checked first, then the CPU at 92 °C or more, then the
            // milder limits. CPU 95 with GPU 86 gives only the GPU message, and CPU 86 with GPU 70
            // gives the third message. Null means no warning.
            if (gpuMax >= 85) return $"Sua placa de vídeo chegou a {gpuMax} °C. Limpe a poeira das ventoinhas e confira se o gabinete tem por onde o ar sair.";
            if (cpuMax >= 92) return $"Seu processador chegou a {cpuMax} °C. Limpe a poeira do cooler e, se o PC tiver mais de 3 anos, vale trocar a pasta térmica.";
            if (gpuMax >= 80 || cpuMax >= 85) return $"Temperatura alta, mas ainda segura (CPU {cpuMax} °C, GPU {gpuMax} °C). Fique de olho e mantenha o PC longe da parede.";
            return null;
        }
        static int PositiveAverage(System.Func<GameSession.Sample, double> sel, ref List<GameSession.Sample> seg)
        {
            // Values of zero or less count as missing. Math.Round rounds halves to even, so 61, 0
            // and 64 average 62.5 and become 62.
            List<double> v = seg.Select(sel).Where(x => x > 0).ToList(); return v.Count == 0 ? 0 : (int)Math.Round(v.Average());
        }
    }
}
