using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;

namespace Cylelix.Core
{
    /// <summary>
    /// Uma medida do Cylelix Score. Cada parte vale 100 num PC gamer intermediário (Ryzen 5 5600,
    /// DDR4 3200 em canal duplo, SSD NVMe, RTX 4060, ajustes recomendados ligados); -1 = não medido.
    /// Total = média ponderada das partes × 10.
    /// </summary>
    public sealed class ScoreResult
    {
        public int Total, Single, Multi, Gpu, Ram, Disk, Opt;
        public string CpuName, GpuName, DiskKind, When;
        public double RamGb;

        /// <summary>Lê o que KeepIfBest guardou; null quando não há nada ou o texto não é uma medida.</summary>
        public static ScoreResult Load(string saved)
        {
            string[] p = (saved ?? "").Split('|');
            if (p.Length < 12) return null;
            try
            {
                Func<int, int> n = i => int.Parse(p[i], CultureInfo.InvariantCulture);
                Func<int, string> s = i => p[i].Length == 0 ? null : p[i];
                return new ScoreResult
                {
                    Total = n(0), Single = n(1), Multi = n(2), Gpu = n(3), Ram = n(4), Disk = n(5), Opt = n(6),
                    RamGb = double.Parse(p[7], CultureInfo.InvariantCulture), When = s(8), CpuName = s(9), GpuName = s(10), DiskKind = s(11)
                };
            }
            catch { return null; }
        }

        /// <summary>Guarda esta medida em "score.melhor" quando ela passa a melhor já feita neste PC.</summary>
        public void KeepIfBest()
        {
            var best = Load(Settings.Get("score.melhor"));
            if (best != null && best.Total >= Total) return;
            // Invariant numbers; '|' is the separator, so it is taken out of the names.
            Func<string, string> c = v => (v ?? "").Replace("|", " ");
            Settings.Set("score.melhor", string.Join("|", Total, Single, Multi, Gpu, Ram, Disk, Opt,
                RamGb.ToString(CultureInfo.InvariantCulture), c(When), c(CpuName), c(GpuName), c(DiskKind)));
        }
    }

    /// <summary>Cylelix Score: mede o PC em uns 10 segundos (processador, memória, disco, placa de vídeo e ajustes).</summary>
    public static class CylelixScore
    {
        // What the reference PC measures, for 100 points: loop rounds per second on one core and on all of them,
        // bytes copied per second in RAM, bytes written per second straight to disk.
        const double RefSingle = 7e8, RefMulti = RefSingle * 7, RefRam = 15e9, RefDisk = 1e9;

        static ulong _sink;

        /// <summary>Última medida desde que o programa abriu (null antes da primeira).</summary>
        public static ScoreResult Last { get; private set; }

        public static ScoreResult Run(Action<string> progress)
        {
            var r = new ScoreResult { When = DateTime.Now.ToString("dd/MM/yyyy HH:mm"), CpuName = SysInfo.CpuName() };
            progress?.Invoke("Medindo o processador (1 núcleo)...");
            r.Single = Points("processador", () => Cpu(1), RefSingle);
            progress?.Invoke("Medindo o processador (todos os núcleos)...");
            r.Multi = Points("processador", () => Cpu(Environment.ProcessorCount), RefMulti);
            progress?.Invoke("Medindo a memória...");
            r.Ram = Points("memória", RamSpeed, RefRam);
            r.RamGb = Math.Round(SysInfo.Memory().TotalMb / 1024.0, 1);
            progress?.Invoke("Medindo o disco...");
            r.Disk = Points("disco", DiskSpeed, RefDisk);
            r.DiskKind = Wmi.Guard(DiskKind, null, 6000, "tipo do disco");
            progress?.Invoke("Lendo a placa de vídeo...");
            // The card is scored from the GpuData table (RTX 4060 = 100); a card it does not know is not measured.
            string names = SysInfo.GpuNames();
            Gpu g = GpuData.Match(names);
            r.Gpu = g == null ? -1 : g.Score;
            r.GpuName = g != null ? g.Name : names == "—" ? null : names;
            progress?.Invoke("Conferindo os ajustes...");
            r.Opt = Optimized();

            // Weights of a gaming PC; a part that was not measured leaves the sum instead of counting as zero.
            var parts = new[] { Tuple.Create(r.Gpu, 35), Tuple.Create(r.Single, 20), Tuple.Create(r.Multi, 15), Tuple.Create(r.Ram, 10), Tuple.Create(r.Disk, 10), Tuple.Create(r.Opt, 10) }
                .Where(p => p.Item1 >= 0).ToList();
            r.Total = parts.Count == 0 ? 0 : (int)Math.Round(10.0 * parts.Sum(p => p.Item1 * p.Item2) / parts.Sum(p => p.Item2));
            Last = r;
            r.KeepIfBest();
            Log.Info("Cylelix Score: " + r.Total + " (cpu " + r.Single + "/" + r.Multi + ", gpu " + r.Gpu + ", ram " + r.Ram + ", disco " + r.Disk + ", ajustes " + r.Opt + ")");
            return r;
        }

        /// <summary>Nome no ranking: primeiro nome e a inicial do último, nunca o e-mail.</summary>
        public static string PublicName(string displayName)
        {
            string n = displayName ?? "";
            int at = n.IndexOf('@');
            if (at >= 0) n = n.Substring(0, at);
            string[] w = n.Split(new[] { ' ', '.', '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return "Jogador";
            return w.Length == 1 ? w[0] : w[0] + " " + char.ToUpper(w[w.Length - 1][0]) + ".";
        }

        static int Points(string what, Func<double> measure, double reference)
        {
            try { return (int)Math.Round(100 * measure() / reference); }
            catch (Exception ex) { Log.Warn("Cylelix Score (" + what + "): " + ex.Message); return -1; }
        }

        /// <summary>Rodadas por segundo de um cálculo inteiro fixo, em 2 s, somando as threads.</summary>
        static double Cpu(int threads)
        {
            long rounds = 0;
            var sw = Stopwatch.StartNew();
            var ts = Enumerable.Range(0, threads).Select(i => new Thread(() =>
            {
                ulong x = 88172645463325252UL + (ulong)i, h = 0;
                long n = 0;
                var t = Stopwatch.StartNew();
                while (t.ElapsedMilliseconds < 2000)
                {
                    for (int k = 0; k < 100000; k++)
                    {
                        x ^= x << 13; x ^= x >> 7; x ^= x << 17;   // xorshift64
                        h = (h ^ x) * 0x9E3779B97F4A7C15UL;
                    }
                    n += 100000;
                }
                Interlocked.Add(ref rounds, n);
                _sink ^= h;   // keeps the loop from being optimised away
            }) { IsBackground = true }).ToList();
            ts.ForEach(t => t.Start());
            ts.ForEach(t => t.Join());
            return rounds / sw.Elapsed.TotalSeconds;
        }

        /// <summary>Bytes copiados por segundo entre dois blocos de 64 MB (grandes demais para o cache).</summary>
        static double RamSpeed()
        {
            byte[] a = new byte[64 << 20], b = new byte[64 << 20];
            Buffer.BlockCopy(a, 0, b, 0, a.Length);   // first touch of the pages stays out of the time
            long bytes = 0;
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 1500)
            {
                Buffer.BlockCopy(a, 0, b, 0, a.Length);
                bytes += a.Length;
                var t = a; a = b; b = t;
            }
            return bytes / sw.Elapsed.TotalSeconds;
        }

        /// <summary>Bytes por segundo gravados direto no disco da pasta temporária, até 256 MB ou 2 s.</summary>
        static double DiskSpeed()
        {
            string f = Path.Combine(Path.GetTempPath(), "cylelix-score.tmp");
            var buf = new byte[1 << 20];
            new Random().NextBytes(buf);   // random data, so a compressing SSD cannot cheat
            long bytes = 0;
            var sw = Stopwatch.StartNew();
            try
            {
                using (var fs = new FileStream(f, FileMode.Create, FileAccess.Write, FileShare.None, buf.Length, FileOptions.WriteThrough))
                {
                    while (bytes < (256L << 20) && sw.ElapsedMilliseconds < 2000) { fs.Write(buf, 0, buf.Length); bytes += buf.Length; }
                    fs.Flush(true);
                }
                return bytes / sw.Elapsed.TotalSeconds;
            }
            finally { try { File.Delete(f); } catch { } }
        }

        /// <summary>"SSD NVMe", "SSD" ou "HD" do disco do Windows; null quando o Windows não diz.</summary>
        static string DiskKind()
        {
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            char letter = SysInfo.SystemDrive.Name[0];
            using (var parts = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter='" + letter + "'")))
                foreach (ManagementObject p in parts.Get())
                    using (var disks = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT MediaType, BusType FROM MSFT_PhysicalDisk WHERE DeviceId='" + Convert.ToInt32(p["DiskNumber"]) + "'")))
                        foreach (ManagementObject d in disks.Get())
                        {
                            // BusType 17 = NVMe; MediaType 4 = SSD, 3 = HDD.
                            int bus = Convert.ToInt32(d["BusType"]), media = Convert.ToInt32(d["MediaType"]);
                            return bus == 17 ? "SSD NVMe" : media == 4 ? "SSD" : media == 3 ? "HD" : null;
                        }
            return null;
        }

        /// <summary>Porcentagem dos ajustes recomendados que estão ligados; -1 quando não deu para ler.</summary>
        static int Optimized()
        {
            try
            {
                var rec = TweakCatalog.All.Where(t => t.Recommended).ToList();
                return rec.Count == 0 ? -1 : (int)Math.Round(100.0 * rec.Count(t => t.SafeIsApplied()) / rec.Count);
            }
            catch (Exception ex) { Log.Warn("Cylelix Score (ajustes): " + ex.Message); return -1; }
        }
    }
}
