/*
 * Reads the settings files that Minecraft Java and Fortnite write and compares chosen fields
 * against limits set by a PC tier. It then rewrites only those fields. Tier is worked out once
 * from the GPU score and RAM and saved, so later calls reuse it. Scan builds one GameCfg per file
 * found, with its list of changes and an Apply function that closes over that list. Apply and Undo
 * both rescan and find the game by id. They refuse while the game's process is running. They keep
 * one backup per id under the data folder, and its timestamp is stored in Settings under
 * "cfg.bak." plus the id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;

namespace Cylelix.Core
{
    /// <summary>
    /// Ajuste dos PARÂMETROS do jogo — os arquivos que o próprio jogo grava.
    ///
    /// Enquanto o jogo está ABERTO ele regrava o próprio arquivo quando fecha, então
    /// a mudança só vale com o jogo fechado — e é por isso que tem o aviso.
    /// </summary>
    public static class GameConfigs
    {
        // ---- Nível do PC, calculado uma vez e guardado ----
        public static string Tier()
        {
            // Any non-empty saved value is returned as it is, so a hardware change is not seen
            // until "cfg.nivel" is cleared.
            string saved = Settings.Get("cfg.nivel", null);
            if (!string.IsNullOrEmpty(saved)) return saved;
            string t;
            try
            {
                string names = SysInfo.GpuNames();
                Gpu g = GpuData.Match(names);
                double ramGb = SysInfo.Memory().TotalMb / 1024.0;
                // For a known GPU, a score below 40 gives fraco, 40 to 84 gives medio and 85 or
                // more gives forte. For an unknown GPU, a name containing NVIDIA or "RX " gives
                // medio, and anything else gives fraco.
                if (g != null) t = g.Score < 40 ? "fraco" : g.Score < 85 ? "medio" : "forte";
                else
                    t = (names.IndexOf("NVIDIA", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                         names.IndexOf("RX ", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        ? "medio" : "fraco";
                // RAM caps the GPU tier. With 16 GB, a score of 90 stays forte. With 8 GB (8192
                // MB, so 8.0), the same score drops to medio. Below 7.5 GB the result is fraco
                // whatever the GPU.
                if (ramGb < 11.5 && t == "forte") t = "medio";
                if (ramGb < 7.5) t = "fraco";
            }
            catch { t = "medio"; }
            // The result is saved even when it came from the medio fallback after an exception, so
            // a failed detection is not retried.
            Settings.Set("cfg.nivel", t);
            return t;
        }

        public static string TierText(string t)
        {
            // Any value other than fraco or forte, including medio and unknown strings, shows as
            // the intermediate text.
            return t == "fraco" ? "PC de entrada" : t == "forte" ? "PC forte" : "PC intermediário";
        }

        // Todo tweak aqui é aplicado nos arquivos que o próprio jogo grava (options.txt,
        // GameUserSettings.ini), por CAMPO e guardando uma cópia antes.

        public static List<GameCfg> Scan()
        {
            // The tier is read once and shared by every game scanned in this call.
            string tier = Tier();
            List<GameCfg> configs = new List<GameCfg>();
            // Each Minecraft file is parsed on its own, so one unreadable file only logs a warning
            // and the rest still appear.
            foreach (Tuple<string, string> f in MinecraftFiles())
                try { var g = Minecraft(f.Item1, f.Item2, tier); if (g != null) configs.Add(g); }
                catch (System.Exception e) { Log.Warn("Config Minecraft: " + e.Message); }
            try { var g = Fortnite(tier); if (g != null) configs.Add(g); }
            catch (System.Exception e) { Log.Warn("Config Fortnite: " + e.Message); }
            // BackupAt is null when no backup timestamp is stored. Undo clears it after restoring.
            foreach (GameCfg g in configs) g.BackupAt = Settings.Get("cfg.bak." + g.Id, null);
            return configs;
        }

        private static string BackupPath(string id)
        {
            // The colon in ids such as "mc:…" is replaced because Windows file names cannot
            // contain it.
            return System.IO.Path.Combine(Brand.DataDir, "configs", id.Replace(":", "-") + ".bak");
        }

        public static string Apply(string id)
        {
            // Scan runs again so the change list and Running reflect the file and processes as
            // they are now, not as the screen last showed them.
            GameCfg g = Scan().FirstOrDefault(x => x.Id == id) ?? throw new System.InvalidOperationException("Jogo não encontrado.");
            if (g.Running) throw new System.InvalidOperationException("Feche o " + g.Game + " antes. O jogo regrava esse arquivo quando fecha.");
            // With nothing to change, no backup is made and the file is not touched.
            if (g.Changes.Count == 0) return "Já está tudo no recomendado.";
            string cur = System.IO.File.ReadAllText(g.Path, System.Text.Encoding.UTF8);
            string bak = BackupPath(id);
            // The backup is written only the first time. Repeated Apply calls keep the oldest
            // copy, so Undo returns to the state before the first Apply.
            if (!System.IO.File.Exists(bak))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(bak));
                // UTF8Encoding(false) writes the copy without a byte-order mark, the same as the
                // rewritten file.
                System.IO.File.WriteAllText(bak, cur, new System.Text.UTF8Encoding(false));
                Settings.Set("cfg.bak." + id, System.DateTime.Now.ToString("dd/MM/yyyy 'às' HH:mm"));
            }
            // g.Apply changes only lines whose key is in the change list; every other line passes
            // through unchanged.
            System.IO.File.WriteAllText(g.Path, g.Apply(cur), new System.Text.UTF8Encoding(false));
            Log.Info("Configuração recomendada aplicada: " + g.Game + " (" + g.Changes.Count + " itens)");
            // One change reads "1 ajuste aplicado"; three read "3 ajustes aplicados".
            return g.Changes.Count + " ajuste" + (g.Changes.Count > 1 ? "s" : "") + " aplicado" + (g.Changes.Count > 1 ? "s" : "") + " no " + g.Game + ". Abra o jogo e veja a diferença.";
        }

        /// <summary>
        /// Undo needs the game still to be found by Scan, because the target path comes from the
        /// fresh GameCfg.
        /// </summary>
        public static string Undo(string id)
        {
            GameCfg g = Scan().FirstOrDefault(x => x.Id == id)
                ?? throw new System.InvalidOperationException("Jogo não encontrado.");
            if (g.Running) throw new System.InvalidOperationException("Feche o " + g.Game + " antes de desfazer.");
            string bak = BackupPath(id);
            if (!System.IO.File.Exists(bak)) throw new System.InvalidOperationException("Não há cópia para voltar.");
            // The game file is overwritten with the backup. Deleting the backup and clearing its
            // setting lets the next Apply take a fresh copy.
            System.IO.File.Copy(bak, g.Path, true);
            System.IO.File.Delete(bak);
            Settings.Set("cfg.bak." + id, null);
            Log.Info("Configuração do jogo restaurada: " + g.Game);
            return "A configuração do " + g.Game + " voltou a ser a de antes.";
        }

        // ---- Minecraft ----
        private static bool AnyRunning(params string[] names)
        {
            // Returns true as soon as one name has a process. The finally block disposes the
            // fetched processes even on that early return.
            foreach (string n in names)
            {
                Process[] ps = Process.GetProcessesByName(n);
                try { if (ps.Length != 0) return true; }
                finally { foreach (Process p in ps) p.Dispose(); }
            }
            return false;
        }

        private static IEnumerable<Tuple<string, string>> MinecraftFiles()
        {
            // This lazy iterator yields each options.txt path with a label saying which launcher
            // owns it.
            string app = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            string df = System.IO.Path.Combine(app, ".minecraft", "options.txt");
            // The default .minecraft folder comes first and is labelled as shared by the official
            // launcher and TLauncher.
            if (System.IO.File.Exists(df)) yield return Tuple.Create(df, "Launcher oficial / TLauncher");
            // Prism/MultiMC/CurseForge guardam uma pasta por instância.
            foreach (string root in new[] {
                System.IO.Path.Combine(app, "PrismLauncher", "instances"),
                System.IO.Path.Combine(app, "MultiMC", "instances"),
                System.IO.Path.Combine(home, "curseforge", "minecraft", "Instances"),
                System.IO.Path.Combine(app, ".tlauncher", "instances") })
            {
                // Missing roots are skipped, and a root that cannot be listed is skipped by the
                // catch.
                if (!System.IO.Directory.Exists(root)) continue;
                string[] dirs;
                try { dirs = System.IO.Directory.GetDirectories(root); } catch { continue; }
                // Only the first 20 instance folders of each root are checked.
                foreach (string d in dirs.Take(20))
                    foreach (string sub in new[] { ".minecraft", "minecraft", "" })
                    {
                        // The subfolders are tried in order, and "" means options.txt sits
                        // directly in the instance folder. The break after the first hit yields at
                        // most one file per instance.
                        string p = System.IO.Path.Combine(d, sub, "options.txt");
                        if (System.IO.File.Exists(p))
                        {
                            // The label comes from which root path matched, followed by the
                            // instance folder name.
                            yield return Tuple.Create(p, (root.Contains("Prism") ? "Prism" : root.Contains("MultiMC") ? "MultiMC" : root.Contains("curseforge") ? "CurseForge" : "TLauncher") + ": " + System.IO.Path.GetFileName(d));
                            break;
                        }
                    }
            }
        }

        private static GameCfg Minecraft(string path, string where, string tier)
        {
            // Each line is split at its first colon. Lines with no colon, or starting with one,
            // are ignored, and a repeated key keeps its last value.
            string txt = System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8);
            Dictionary<string, string> kv = new Dictionary<string, string>();
            foreach (string ln in txt.Split('\n'))
            {
                int c = ln.IndexOf(':');
                if (c > 0) kv[ln.Substring(0, c).Trim()] = ln.Substring(c + 1).Trim();
            }
            // The id must come out the same on every Scan and in every run, because Apply and Undo
            // find the game by id and name the backup after it. string.GetHashCode may change from
            // run to run, so the path is hashed here with FNV-1a.
            uint h = 2166136261;
            // The path is lowercased before hashing, so paths differing only in case get the same
            // id. "x8" always gives 8 hex digits.
            foreach (char ch in path.ToLowerInvariant()) h = unchecked((h ^ ch) * 16777619);
            GameCfg g = new GameCfg { Id = "mc:" + h.ToString("x8"), Game = "Minecraft (Java)", Where = where, Path = path };
            // Each Cfg call below only lowers a numeric value that is above its tier limit. Values
            // already at or below the limit are never raised.
            bool fraco = tier == "fraco", forte = tier == "forte";
            System.Func<int, string> dist = n => n + " chunks";
            // Render distance limits are 8 for fraco, 12 for medio and 16 for forte. For example,
            // 20 on a medio PC becomes a change from "20 chunks" to "12 chunks".
            Cfg(g, kv, "renderDistance", fraco ? 8 : forte ? 16 : 12, "Distância de renderização", dist, "alto",
                "É o que mais pesa no Minecraft: cada chunk a mais é muito mais coisa para desenhar.");
            Cfg(g, kv, "simulationDistance", fraco ? 6 : forte ? 10 : 8, "Distância de simulação", dist, "médio",
                "Menos chunks com mobs e plantações rodando deixa o processador folgado.");
            string[] gfx = { "Rápido", "Bonito", "Fabuloso" };
            // Modes 0 to 2 map to the names in gfx. Anything outside that range is shown as the
            // raw number.
            Cfg(g, kv, "graphicsMode", fraco ? 0 : 1, "Gráficos", n => n >= 0 && n < 3 ? gfx[n] : n.ToString(), "alto",
                "O modo Fabuloso é bem mais pesado e quase não muda o visual.");
            if (fraco)
            {
                // Particles and entity shadows are checked only on a fraco PC. Particles 0 (shown
                // as Todas) becomes 1, and the shadow flag must be exactly "true".
                int part; if (Cfg(kv, "particles", out part) && part == 0)
                    g.Changes.Add(new GameCfgChange { Key = "particles", Label = "Partículas", Cur = "Todas", Rec = "Reduzidas", Impact = "médio", Why = "Explosões e chuva com muitas partículas derrubam o FPS em PC de entrada.", NewRaw = "1" });
                string sh; if (kv.TryGetValue("entityShadows", out sh) && sh == "true")
                    g.Changes.Add(new GameCfgChange { Key = "entityShadows", Label = "Sombra das criaturas", Cur = "Ligada", Rec = "Desligada", Impact = "baixo", Why = "Pouca diferença visual e alivia a placa de vídeo.", NewRaw = "false" });
            }
            // The label shows the blend area. A radius of 2 gives "5x5", and 0 shows as Desligada,
            // which is the fraco limit.
            Cfg(g, kv, "biomeBlendRadius", fraco ? 0 : 2, "Transição de biomas", n => n == 0 ? "Desligada" : n * 2 + 1 + "x" + (n * 2 + 1), "baixo",
                "Valores altos deixam o carregamento de chunks mais lento.");
            // Quotes are trimmed before comparing because the value may be stored quoted. The new
            // value is written back with quotes. This check is skipped on forte PCs.
            string clouds; if (kv.TryGetValue("renderClouds", out clouds) && clouds.Trim('"') == "true" && !forte)
                g.Changes.Add(new GameCfgChange { Key = "renderClouds", Label = "Nuvens", Cur = "Bonitas", Rec = "Rápidas", Impact = "baixo", Why = "Nuvens rápidas pesam menos e quase não muda nada.", NewRaw = "\"fast\"" });
            string vsync; if (kv.TryGetValue("enableVsync", out vsync) && vsync == "true")
                g.Changes.Add(new GameCfgChange { Key = "enableVsync", Label = "VSync", Cur = "Ligado", Rec = "Desligado", Impact = "médio", Why = "O VSync trava o FPS na taxa do monitor e adiciona atraso no mouse.", NewRaw = "false" });
            // Running decides whether Apply and Undo may write the file.
            g.Running = MinecraftRunning();
            // This is a snapshot of the changes, so the Apply closure uses the list as it stood at
            // scan time.
            List<GameCfgChange> changes = new List<GameCfgChange>(g.Changes);
            // Apply splits on '\n' and keeps a trailing '\r', so CRLF files stay CRLF. A matched
            // line is rebuilt as trimmed key, colon and NewRaw, dropping any spaces the line had.
            g.Apply = t => string.Join("\n", t.Split('\n').Select(l =>
            {
                int c = l.IndexOf(':'); if (c <= 0) return l;
                string k = l.Substring(0, c).Trim();
                GameCfgChange x = changes.FirstOrDefault(z => z.Key == k);
                return x == null ? l : k + ":" + x.NewRaw + (l.EndsWith("\r") ? "\r" : "");
            }));
            return g;
        }

        // Só conta se for mesmo o Minecraft — o Minecraft Launcher (loja) não pode contar.
        private static bool MinecraftRunning()
        {
            // A java or javaw process counts only when its window title starts with "Minecraft".
            // Reading the title is wrapped so a process that cannot be read counts as false.
            foreach (string n in new[] { "javaw", "java" })
            {
                Process[] ps = Process.GetProcessesByName(n);
                try { if (ps.Any(p => { try { return p.MainWindowTitle.StartsWith("Minecraft", System.StringComparison.OrdinalIgnoreCase); } catch { return false; } })) return true; }
                finally { foreach (Process p in ps) p.Dispose(); }
            }
            return false;
        }

        private static bool Cfg(Dictionary<string, string> kv, string k, out int v)
        {
            // Returns true only when the key exists and its value parses as an integer.
            string s; v = int.MinValue;
            return kv.TryGetValue(k, out s) && int.TryParse(s, out v);
        }

        private static void Cfg(GameCfg g, Dictionary<string, string> kv, string key, int limit, string label, System.Func<int, string> show, string impact, string why)
        {
            // No change is added when the key is missing, not a number, or already at or below the
            // limit.
            int cur; if (!Cfg(kv, key, out cur) || cur <= limit) return;
            // NewRaw uses invariant culture so the digits written are plain ASCII.
            g.Changes.Add(new GameCfgChange { Key = key, Label = label, Cur = show(cur), Rec = show(limit), Impact = impact, Why = why, NewRaw = limit.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }

        // ---- Fortnite (GameUserSettings.ini, com escalabilidade 0..4) ----
        private static GameCfg Fortnite(string tier)
        {
            string f = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "FortniteGame", "Saved", "Config", "WindowsClient", "GameUserSettings.ini");
            if (!System.IO.File.Exists(f)) return null; // Mais comum: não abriu o jogo ainda.
            string txt = System.IO.File.ReadAllText(f, System.Text.Encoding.UTF8);
            // Keys are matched ignoring case and section headers are skipped. Sections are not
            // tracked, so a key found in two sections keeps its first value, unlike the Minecraft
            // parser, which keeps its last.
            Dictionary<string, string> kv = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string ln in txt.Split('\n'))
            {
                int c = ln.IndexOf('='); if (c <= 0 || ln.StartsWith("[")) continue;
                string k = ln.Substring(0, c).Trim();
                if (!kv.ContainsKey(k)) kv[k] = ln.Substring(c + 1).Trim();
            }
            GameCfg g = new GameCfg { Id = "fn", Game = "Fortnite", Where = "Epic Games", Path = f };
            bool fraco = tier == "fraco", forte = tier == "forte";
            string[] q = { "Baixo", "Médio", "Alto", "Épico", "Cinemático" };
            // Same lower-only rule as Cfg. Current levels 0 to 4 show their quality name, and
            // higher values show the number.
            var cap = new System.Action<string, int, string, string, string>((key, limit, label, impact, why) =>
            {
                string s; int v;
                if (!kv.TryGetValue(key, out s) || !int.TryParse(s, out v) || v <= limit) return;
                g.Changes.Add(new GameCfgChange { Key = key, Label = label, Cur = v < 5 ? q[v] : v.ToString(), Rec = q[limit], Impact = impact, Why = why, NewRaw = limit.ToString() });
            });
            // Shadows go to Baixo on every tier.
            cap("sg.ShadowQuality", 0, "Sombras", "alto", "É o que mais pesa no Fortnite. Sem sombras o jogo fica mais limpo e os pros jogam assim.");
            // Global illumination is capped at 1 on forte and 0 on the other tiers, the same rule
            // as reflections below.
            cap("sg.GlobalIlluminationQuality", fraco ? 0 : forte ? 1 : 0, "Iluminação global", "alto", "A iluminação Lumen custa muito FPS.");
            cap("sg.ReflectionQuality", fraco ? 0 : forte ? 1 : 0, "Reflexos", "médio", "Reflexos de qualidade alta pesam e não ajudam a jogar.");
            cap("sg.PostProcessQuality", fraco ? 0 : 1, "Pós-processamento", "médio", "Efeitos de câmera (desfoque, brilho) que só atrapalham a visão.");
            // Effects limits are 0 for fraco, 1 for medio and 2 for forte.
            cap("sg.EffectsQuality", fraco ? 0 : forte ? 2 : 1, "Efeitos", "médio", "Explosões e construções com efeitos pesados derrubam o FPS na hora da luta.");
            // Foliage is lowered only on fraco PCs.
            if (fraco) cap("sg.FoliageQuality", 0, "Folhagem", "baixo", "Menos mato e árvores detalhadas, mais FPS em PC de entrada.");
            string vs; if (kv.TryGetValue("bUseVSync", out vs) && vs.Equals("True", System.StringComparison.OrdinalIgnoreCase))
                g.Changes.Add(new GameCfgChange { Key = "bUseVSync", Label = "VSync", Cur = "Ligado", Rec = "Desligado", Impact = "médio", Why = "Trava o FPS e adiciona atraso no mouse.", NewRaw = "False" });
            // Either the game client or its launcher being open blocks Apply and Undo.
            g.Running = AnyRunning("FortniteClient-Win64-Shipping", "FortniteLauncher");
            List<GameCfgChange> changes = new List<GameCfgChange>(g.Changes);
            // Every line whose key matches, ignoring case, is rewritten in whatever section it
            // sits, because sections are not tracked. Header lines and lines without '=' are kept,
            // and a trailing '\r' is preserved.
            g.Apply = t => string.Join("\n", t.Split('\n').Select(l =>
            {
                int c = l.IndexOf('='); if (c <= 0 || l.StartsWith("[")) return l;
                string k = l.Substring(0, c).Trim();
                GameCfgChange x = changes.FirstOrDefault(z => z.Key.Equals(k, System.StringComparison.OrdinalIgnoreCase));
                return x == null ? l : k + "=" + x.NewRaw + (l.EndsWith("\r") ? "\r" : "");
            }));
            return g;
        }
    }
}
