using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Cylelix.Core
{
    /// <summary>
    /// Relatório da semana: o que aconteceu no PC nos últimos 7 dias (partidas, limpeza, mudanças)
    /// e o que vale fazer agora. Sai só do que o programa já registra; nada é medido de novo.
    /// </summary>
    public static class WeeklyReport
    {
        public sealed class Data
        {
            /// <summary>Os 7 dias: From é a meia-noite de 6 dias atrás, To é agora.</summary>
            public DateTime From, To;
            /// <summary>{título, texto, página do menu que resolve (ou null)}.</summary>
            public List<string[]> Tips = new List<string[]>();
            public int Sessions, GameMinutes, BestFps, Drops, Changes, Pending, RamLoad, UptimeDays;
            public string TopGame;
            /// <summary>Bytes; -1 = não deu para ler.</summary>
            public long FreedWeek, JunkNow, DiskFree, DiskTotal;
        }

        public static bool Enabled
        {
            get { return Settings.Get("relatorio.semanal", "1") == "1"; }
            set { Settings.Set("relatorio.semanal", value ? "1" : "0"); }
        }

        /// <summary>Ligado e 7 dias depois do último aviso. A primeira semana conta a partir da primeira consulta.</summary>
        public static bool Due()
        {
            if (!Enabled) return false;
            DateTime last;
            if (!DateTime.TryParseExact(Settings.Get("relatorio.visto"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out last))
            {
                // Nothing to report before a week of use.
                MarkShown();
                return false;
            }
            return (DateTime.Today - last).TotalDays >= 7;
        }

        public static void MarkShown()
        {
            Settings.Set("relatorio.visto", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        public static Data Build()
        {
            var d = new Data { To = DateTime.Now };
            d.From = d.To.Date.AddDays(-6);

            var games = GameMode.History(200).Where(s => s.Start >= d.From).ToList();
            d.Sessions = games.Count;
            d.GameMinutes = (int)games.Sum(s => (s.End - s.Start).TotalMinutes);
            d.TopGame = games.GroupBy(s => s.Game).OrderByDescending(g => g.Sum(s => (s.End - s.Start).TotalMinutes)).Select(g => g.Key).FirstOrDefault();
            d.BestFps = games.Select(s => s.FpsAvg).DefaultIfEmpty(0).Max();
            d.Drops = games.Sum(s => s.Drops);

            d.FreedWeek = History.FreedSince(d.From);
            // Every recorded action other than a cleaning: tweaks, startup items, apps, DNS.
            d.Changes = History.Read(600).Count(e => e.When >= d.From && e.Kind != "clean");
            d.JunkNow = Try(AutoClean.QuickJunk, "lixo");
            d.DiskFree = d.DiskTotal = -1;
            try { var drive = SysInfo.SystemDrive; d.DiskTotal = drive.TotalSize; d.DiskFree = drive.AvailableFreeSpace; }
            catch (Exception ex) { Log.Warn("Relatório da semana (disco): " + ex.Message); }
            d.Pending = (int)Try(() => TweakCatalog.All.Count(t => t.Recommended && !t.SafeIsApplied()), "ajustes");
            d.RamLoad = SysInfo.Memory().LoadPercent;
            d.UptimeDays = (int)SysInfo.Uptime.TotalDays;

            if (d.JunkNow >= 1073741824L)
                d.Tips.Add(new[] { "Limpe o lixo acumulado", Format.Bytes(d.JunkNow) + " de arquivos temporários esperando. A limpeza rápida tira em segundos.", "Limpeza" });
            if (d.Pending > 0)
                d.Tips.Add(new[] { "Ajustes recomendados desligados", (d.Pending == 1 ? "1 ajuste recomendado está desligado" : d.Pending + " ajustes recomendados estão desligados") + ". Ligue e ganhe desempenho.", "Desempenho e Jogos" });
            if (d.DiskTotal > 0 && d.DiskFree >= 0 && d.DiskFree * 100 / d.DiskTotal < 15)
                d.Tips.Add(new[] { "Disco quase cheio", "Só " + Format.Bytes(d.DiskFree) + " livres. Veja o que ocupa espaço e apague o que não usa.", "Analisador de disco" });
            // Fewer than 3 drops is what GameSession calls a smooth match.
            int rough = games.Count(s => s.Drops >= 3);
            if (rough > 0)
                d.Tips.Add(new[] { "Travadas nas partidas", (rough == 1 ? "1 partida travou" : rough + " partidas travaram") + " na semana. O Checkup Gamer acha o que tira FPS sem você saber.", "Checkup Gamer" });
            if (d.UptimeDays >= 7)
                d.Tips.Add(new[] { "Reinicie o PC", "Ligado há " + d.UptimeDays + " dias. Reiniciar limpa a memória e deixa os jogos mais lisos.", null });
            if (d.Sessions == 0 && !GameMode.AutoEnabled)
                d.Tips.Add(new[] { "Ligue o Modo Jogo automático", "Ele foca o PC no jogo sozinho e mostra aqui como foram as suas partidas.", "Modo Jogo" });
            return d;
        }

        /// <summary>Texto do balão da bandeja.</summary>
        public static string Summary(Data d)
        {
            var parts = new List<string>();
            if (d.Sessions > 0) parts.Add((d.Sessions == 1 ? "1 partida" : d.Sessions + " partidas") + " (" + Format.Duration(TimeSpan.FromMinutes(d.GameMinutes)) + ")");
            if (d.FreedWeek > 0) parts.Add(Format.Bytes(d.FreedWeek) + " liberados");
            if (d.Changes > 0) parts.Add(d.Changes == 1 ? "1 mudança" : d.Changes + " mudanças");
            string s = parts.Count == 0 ? "Semana tranquila no seu PC." : "Na semana: " + string.Join(", ", parts) + ".";
            return s + (d.Tips.Count == 0 ? " Tudo em ordem por aqui." : d.Tips.Count == 1 ? " 1 dica para agora." : " " + d.Tips.Count + " dicas para agora.");
        }

        static long Try(Func<long> read, string what)
        {
            try { return read(); }
            catch (Exception ex) { Log.Warn("Relatório da semana (" + what + "): " + ex.Message); return -1; }
        }
    }
}
