/*
 * Computes the user's achievements on demand from counters the app already keeps: bytes freed,
 * Game Mode sessions and minutes, history entries, FPS tests, the last lag grade and saved
 * settings. All builds the list through A, which compares each current value with its goal. It
 * then reconciles every entry with an unlock date stored in Settings and writes that date the
 * first time a goal is met, so calling All, or CountGot through it, changes settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace Cylelix.Core
{
    /// <summary>Conquistas do Cylelix. Calculadas de verdade a partir do que o app já registra
    /// (faxina, tweaks, Modo Jogo, FPS e lag) - nada é contado à toa. A data em que cada uma
    /// foi conquistada fica salva, para o perfil mostrar e avisar da novidade.</summary>
    public sealed class Achievement
    {
        /// <summary>
        /// Cur and Goal use each achievement's own unit, such as GB, hours, sessions or percent.
        /// New marks an unlock first seen in this All call.
        /// </summary>
        public string Id, Title, Desc, Icon, Tier;
        public double Cur, Goal;
        public bool Got, New;
        public DateTime? When;
    }

    public static class Achievements
    {
        /// <summary>
        /// Bytes in one GiB (2^30), used to turn TotalFreed into GB.
        /// </summary>
        private const long GB = 1073741824L;

        /// <summary>Lista completa, com quanto está do caminho de cada uma.</summary>
        public static List<Achievement> All()
        {
            // A failing Stats read counts as nothing freed instead of breaking the whole list.
            long freed = 0; try { freed = Stats.TotalFreed; } catch { }
            int sessions = GameMode.TotalSessions;
            long mins = GameMode.TotalGameMinutes;
            List<GameSession> hist = GameMode.History(30);
            // The arguments 30 and 600 bound how much session and history data is examined.
            List<HistoryEntry> entries = History.Read(600);
            List<FpsTestResult> tests = FpsTest.All();

            // Distinct refs are counted, so switching the same tweak on twice counts once. For
            // bestGain below, a game whose first test averaged 100 and latest 112 gives 12, which
            // meets the goal of 10.
            int tweaksOn = entries.Where(e => e.Kind == "tweak-on").Select(e => e.Ref).Distinct().Count();
            // ganho de FPS: primeiro teste x mais recente, o maior entre os jogos com 2 ou mais testes
            int bestGain = tests.GroupBy(t => t.Game).Where(g => g.Count() >= 2)
                .Select(g => { var l = g.OrderBy(t => t.When).ToList(); return l[0].Avg <= 0 ? 0 : (int)Math.Round((l.Last().Avg - l[0].Avg) * 100.0 / l[0].Avg); })
                .DefaultIfEmpty(0).Max();
            string bloat = Bufferbloat.LastGrade;
            // A missing or non-numeric referral count reads as 0.
            int referrals = int.TryParse(Settings.Get("indique.n", "0"), out var rr) ? rr : 0;

            var all = new List<Achievement>
            {
                A("primeiro", "Primeiro passo", "Ligue o primeiro ajuste do Cylelix.", "bolt", "bronze", tweaksOn, 1),
                A("ajustado", "PC no grau", "Tenha 25 ajustes ligados pelo Cylelix.", "sliders", "prata", tweaksOn, 25),
                A("faxina1", "Faxina", "Limpe 1 GB de arquivos inúteis.", "broom", "bronze", freed / (double)GB, 1),
                A("faxina10", "10 GB limpos", "Limpe 10 GB no total.", "broom", "prata", freed / (double)GB, 10),
                A("faxina50", "Disco novinho", "Limpe 50 GB no total.", "broom", "ouro", freed / (double)GB, 50),
                A("partidas10", "Aquecendo", "Jogue 10 partidas com o Modo Jogo.", "rocket", "bronze", sessions, 10),
                A("partidas50", "50 partidas", "Jogue 50 partidas com o Modo Jogo.", "rocket", "prata", sessions, 50),
                A("partidas200", "Lenda", "Jogue 200 partidas com o Modo Jogo.", "rocket", "ouro", sessions, 200),
                A("horas10", "10 horas de jogo", "Some 10 horas de jogo com o Modo Jogo.", "clock", "bronze", mins / 60.0, 10),
                A("horas100", "100 horas de jogo", "Some 100 horas de jogo com o Modo Jogo.", "clock", "ouro", mins / 60.0, 100),
                A("cronometro", "Cronômetro", "Faça um teste de FPS em algum jogo.", "speed", "bronze", tests.Count, 1),
                A("maisfps", "Mais FPS", "Ganhe 10% de FPS entre o primeiro e o último teste de um jogo.", "speed", "ouro", Math.Max(0, bestGain), 10),
                A("lisa", "Partida lisa", "Termine uma partida sem nenhuma travadinha forte.", "check", "prata", hist.Any(g => g.Cause == "nada") ? 1 : 0, 1),
                A("frio", "Sangue frio", "Jogue uma partida inteira com a placa de vídeo abaixo de 75 °C.", "temp", "prata", hist.Any(g => g.GpuTMax > 0 && g.GpuTMax < 75) ? 1 : 0, 1),
                A("rede", "Conexão de pro", "Tire nota A no teste de lag.", "wifi", "prata", (bloat == "A" || bloat == "A+") ? 1 : 0, 1),
                A("nuvem", "Guardado na nuvem", "Salve um backup das configurações na sua conta.", "cloud", "bronze", string.IsNullOrEmpty(Settings.Get("nuvem.ultimo")) ? 0 : 1, 1),
                A("amigo", "Trouxe a galera", "Indique o Cylelix para um amigo que comprou.", "user", "ouro", referrals, 1)
            };
            foreach (var a in all)
            {
                // A saved date that parses makes the achievement permanent, so it stays Got even
                // if the progress later drops below the goal.
                string key = "conquista." + a.Id, at = Settings.Get(key);
                if (DateTime.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.None, out var w))
                {
                    // já registrada: vale a data salva
                    a.Got = true; a.When = w;
                }
                else if (a.Got)
                {
                    // atingida agora, ainda sem data salva: é novíssima
                    a.When = DateTime.Now; a.New = true;
                    // The date is stored to the minute in invariant culture so the TryParse above
                    // reads it back on later calls; from then on New stays false.
                    Settings.Set(key, DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                }
            }
            return all;
        }

        /// <summary>
        /// Cur is clamped at 0 for display, but Got compares the unclamped value.
        /// </summary>
        private static Achievement A(string id, string title, string desc, string icon, string tier, double cur, double goal)
        {
            return new Achievement { Id = id, Title = title, Desc = desc, Icon = icon, Tier = tier,
                Cur = Math.Max(0, cur), Goal = goal, Got = cur >= goal };
        }

        /// <summary>Quantas já foram conquistadas (para o resumo).</summary>
        public static int CountGot()
        {
            // Any exception while building the list gives 0, and this call can also store new
            // unlock dates.
            try { return All().Count(a => a.Got); } catch { return 0; }
        }
    }
}
