/*
 * Defines preset profiles as lists of existing tweak ids to apply or revert. Plan looks each id up
 * in TweakCatalog and drops unknown ids. It keeps only apply-list tweaks that are not yet applied
 * and revert-list tweaks that currently are. Run carries out that plan one tweak at a time,
 * logging failures instead of stopping. It then records the profile id as active in Backup under
 * "profile:active".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cylelix.Core
{
    public sealed class Profile
    {
        public string Id;
        public string Name;
        public string Tagline;
        public string Description;
        public string Glyph;
        /// <summary>
        /// These default to empty arrays so Plan can enumerate Apply and Revert without null checks
        /// on profiles that set only one of them.
        /// </summary>
        public string[] Apply = new string[0];
        public string[] Revert = new string[0];
        /// <summary>
        /// Only display text; Plan and Run read just Apply and Revert.
        /// </summary>
        public string[] Highlights = new string[0];
    }

    /// <summary>
    /// Perfis são combinações prontas do que já existe em cada categoria.
    ///
    /// Não criam mecanismo novo nem substituem as escolhas do usuário: um perfil
    /// só aplica (ou desfaz) os ajustes individuais da aba Ajustes. Desfazer
    /// usa o que já estava registrado antes de cada ajuste — ver Tweak.Revert
    /// e o backup em Backup.cs.
    /// </summary>
    public static class Profiles
    {
        public static readonly List<Profile> All = new List<Profile>
        {
            new Profile
            {
                // This Id is what Run stores in ActiveId.
                Id = "gamer",
                Name = "Modo Gamer",
                Glyph = "gamepad",
                Tagline = "Máximo de FPS e menos atraso",
                Description = "Prioriza o jogo aberto, tira gravações e processos de fundo e reduz o atraso de rede.",
                Apply = new[] { "perf.powerplan", "perf.menu", "perf.shutdown", "perf.lastaccess", "perf.throttling",
                                "game.mode", "game.dvr", "game.priority", "game.hags", "game.mouse", "net.throttle", "net.nagle", "net.dopeer",
                                "priv.telemetry", "priv.widgets", "priv.copilot" },
                Highlights = new[] {
                    "Plano Desempenho Máximo",
                    "Modo de Jogo + prioridade alta",
                    "Sem gravação de fundo (Game DVR)",
                    "GPU por hardware e mouse sem aceleração",
                    "Rede com menos atraso (ping)"
                }
            },
            new Profile
            {
                Id = "work",
                Name = "Modo Trabalho",
                Glyph = "monitor",
                Tagline = "Rápido, limpo e sem distrações",
                Description = "Windows ágil e silencioso: sem anúncios, sugestões, Bing no Iniciar nem rastreamento.",
                Apply = new[] { "perf.menu", "perf.shutdown", "perf.lastaccess", "game.dvr", "net.throttle", "net.dopeer",
                                "priv.telemetry", "priv.ads", "priv.suggestions", "priv.activity", "priv.bing",
                                "priv.tailored", "priv.cortana", "priv.widgets", "priv.copilot" },
                Highlights = new[] {
                    "Sem anúncios e sugestões do Windows",
                    "Pesquisa do Iniciar só no PC",
                    "Sem telemetria e histórico",
                    "Menus e desligamento mais rápidos",
                    "Internet sem compartilhar atualizações"
                }
            },
            new Profile
            {
                Id = "notebook",
                Name = "Notebook / Bateria",
                Glyph = "power",
                Tagline = "Mais bateria, menos calor",
                Description = "Mantém o processador economizando energia e corta o que roda escondido gastando bateria.",
                Apply = new[] { "perf.menu", "perf.shutdown", "perf.lastaccess", "perf.bgapps", "game.dvr", "net.dopeer",
                                "priv.telemetry", "priv.widgets", "priv.copilot" },
                Revert = new[] { "perf.powerplan", "perf.throttling" },
                Highlights = new[] {
                    "Plano de energia equilibrado",
                    "Economia de energia do Windows ligada",
                    "Apps da Store sem rodar escondidos",
                    "Menos processos em segundo plano",
                    "Sem gravação de fundo"
                }
            },
        };

        public static string ActiveId
        {
            // Returns null when no profile has been activated or the entry was cleared.
            get { string v; return Backup.TryGet("profile:active", out v) ? v : null; }
            // Assigning null deletes the entry, so the getter goes back to null.
            set { if (value == null) Backup.Remove("profile:active"); else Backup.Set("profile:active", value); }
        }

        public static Tweak Find(string id)
        {
            // Exact, case-sensitive match on Id; an unknown id gives null, which Plan filters out.
            return TweakCatalog.All.FirstOrDefault(t => t.Id == id);
        }

        /// <summary>
        /// Quais ajustes um perfil mudaria em relação ao estado atual: os que faltam
        /// aplicar e os aplicados que o perfil desfaz.
        /// </summary>
        public static Tuple<List<Tweak>, List<Tweak>> Plan(Profile p)
        {
            // If the gamer profile lists "perf.menu" and that tweak already reports applied, it is
            // left out, so rerunning a profile only touches what has drifted.
            var toApply = p.Apply.Select(Find).Where(t => t != null && !t.SafeIsApplied()).ToList();
            var toRevert = p.Revert.Select(Find).Where(t => t != null && t.SafeIsApplied()).ToList();
            return Tuple.Create(toApply, toRevert);
        }

        /// <summary>Aplica e retorna quantos ajustes foram alterados.</summary>
        public static int Run(Profile p, Action<string> status)
        {
            // The plan is computed once, before any change, so tweaks applied during this loop are
            // not checked again.
            var plan = Plan(p);
            int changed = 0;
            foreach (var t in plan.Item1)
            {
                if (status != null) status("Aplicando: " + t.Title);
                // A tweak counts only if it reports applied after Apply; one that runs but does
                // not take effect is not counted. An exception is logged and the loop goes on.
                try { t.Apply(); if (t.SafeIsApplied()) changed++; }
                catch (Exception ex) { Log.Error(t.Title, ex); }
            }
            foreach (var t in plan.Item2)
            {
                if (status != null) status("Desfazendo: " + t.Title);
                // Reverts count as soon as Revert returns without throwing; there is no re-check
                // here.
                try { t.Revert(); changed++; }
                catch (Exception ex) { Log.Error(t.Title, ex); }
            }
            // The profile is marked active even when some tweaks failed or nothing changed.
            ActiveId = p.Id;
            Log.Info(string.Format("Perfil '{0}' ativado: {1} alterações", p.Name, changed));
            // For example, three tweaks applied and one reverted gives a count of 4.
            return changed;
        }
    }
}
