/*
 * Builds one HTML page from the saved measurements, the tweak catalog and the cleanup total,
 * writes it to the desktop and returns its path; Show then opens that path with the shell. The
 * page is built in a single StringBuilder in document order. Each value put into the page passes
 * through H, so it is HTML-encoded.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Cylelix.Core
{
    /// <summary>
    /// Relatório para o cliente, em HTML na Área de Trabalho: o PC, a tabela Antes x Depois das
    /// medições, os ajustes ligados e o espaço já liberado.
    /// </summary>
    public static class Report
    {
        /// <summary>Gera o arquivo e devolve o caminho dele.</summary>
        public static string Create(LicenseInfo lic)
        {
            var all = Measurements.Load();
            // pt-BR formatting is used only for the difference column; dates use fixed patterns.
            var pt = CultureInfo.GetCultureInfo("pt-BR");
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\"><title>Relatório de otimização</title>")
              .Append("<style>body{font-family:Segoe UI,Arial,sans-serif;margin:32px;color:#222}table{border-collapse:collapse}")
              .Append("td,th{border:1px solid #ccc;padding:6px 12px;text-align:left}th{background:#f0f0f0}</style></head><body>")
              .Append("<h1>Relatório de otimização</h1><p>")
              .Append(H(Environment.MachineName)).Append(" · ").Append(H(SysInfo.OsName())).Append("<br>")
              .Append(DateTime.Now.ToString("dd/MM/yyyy HH:mm")).Append(" · ").Append(H(Brand.AppName + " " + Brand.Version));
            // The customer line appears only for a valid, non-trial license with a non-blank name.
            if (lic != null && lic.Valid && !lic.IsTrial && !string.IsNullOrWhiteSpace(lic.Customer))
                sb.Append("<br>Licenciado para ").Append(H(lic.Customer.Trim()));
            sb.Append("</p><h2>Antes x Depois</h2>");
            if (all.Count < 2)
                sb.Append("<p>Sem medição de \"Depois\": meça antes de otimizar, reinicie o PC e meça de novo.</p>");
            else
            {
                // First measurement against the newest, as on the dashboard.
                var a = all.First();
                var b = all.Last();
                sb.Append("<table><tr><th>Métrica</th><th>Antes · ").Append(a.Date.ToString("dd/MM HH:mm"))
                  .Append("</th><th>Depois · ").Append(b.Date.ToString("dd/MM HH:mm")).Append("</th><th>Diferença</th></tr>");
                // The boot row is left out when either measurement has no boot time (0 or less).
                if (a.BootMs > 0 && b.BootMs > 0)
                    Row(sb, "Tempo de boot", Format.Seconds(a.BootMs), Format.Seconds(b.BootMs), Diff(a.BootMs / 1000.0, b.BootMs / 1000.0, " s", "0.0", pt));
                Row(sb, "RAM em uso", a.RamUsedMb + " MB", b.RamUsedMb + " MB", Diff(a.RamUsedMb, b.RamUsedMb, " MB", "0", pt));
                Row(sb, "Processos abertos", a.Processes.ToString(), b.Processes.ToString(), Diff(a.Processes, b.Processes, "", "0", pt));
                Row(sb, "Serviços rodando", a.Services.ToString(), b.Services.ToString(), Diff(a.Services, b.Services, "", "0", pt));
                Row(sb, "Apps na inicialização", a.StartupApps.ToString(), b.StartupApps.ToString(), Diff(a.StartupApps, b.StartupApps, "", "0", pt));
                // Free space is shown in bytes through Format.Bytes but compared in GB: 20480 MB
                // then 25600 MB gives "+5,0 GB".
                Row(sb, "Espaço livre no C:", Format.Bytes(a.FreeDiskMb * 1048576L), Format.Bytes(b.FreeDiskMb * 1048576L),
                    Diff(a.FreeDiskMb / 1024.0, b.FreeDiskMb / 1024.0, " GB", "0.0", pt));
                sb.Append("</table>");
            }
            // Each catalog tweak is asked whether it is applied, and the list keeps catalog order.
            var on = TweakCatalog.All.Where(t => t.SafeIsApplied()).ToList();
            sb.Append("<h2>Ajustes ligados (").Append(on.Count).Append(")</h2><ul>");
            foreach (var t in on) sb.Append("<li>").Append(H(t.Title)).Append("</li>");
            sb.Append("</ul><p>Espaço liberado pelas limpezas: ").Append(Format.Bytes(Stats.TotalFreed)).Append("</p>")
              .Append("<p>Tudo o que foi alterado pode ser desfeito em Reparo e segurança › Desfazer tudo.</p></body></html>");

            string dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Directory.CreateDirectory(dir);
            // The name is stamped to the minute, so a second report in the same minute overwrites
            // the first.
            string file = Path.Combine(dir, "Relatorio-" + Brand.AppName + "-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".html");
            File.WriteAllText(file, sb.ToString(), Encoding.UTF8);
            Log.Info("Relatório do cliente salvo: " + file);
            return file;
        }

        /// <summary>Abre o relatório no programa padrão (navegador).</summary>
        public static void Show(string file)
        {
            // UseShellExecute lets Windows open the file with the program registered for .html.
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }

        /// <summary>
        /// Null becomes empty text.
        /// </summary>
        static string H(string s) { return WebUtility.HtmlEncode(s ?? ""); }

        static void Row(StringBuilder sb, string name, string before, string after, string diff)
        {
            sb.Append("<tr><td>").Append(H(name)).Append("</td><td>").Append(H(before)).Append("</td><td>")
              .Append(H(after)).Append("</td><td>").Append(H(diff)).Append("</td></tr>");
        }

        // After minus before with its sign, e.g. 32.4 s then 28.1 s gives "−4,3 s".
        static string Diff(double before, double after, string unit, string fmt, CultureInfo pt)
        {
            // Differences within 0.0001 count as equal. The sign is written by hand, with a
            // Unicode minus rather than a hyphen, and the magnitude is formatted on its own so the
            // culture adds no sign of its own.
            double d = after - before;
            if (Math.Abs(d) < 0.0001) return "igual";
            return (d > 0 ? "+" : "−") + Math.Abs(d).ToString(fmt, pt) + unit;
        }
    }
}
