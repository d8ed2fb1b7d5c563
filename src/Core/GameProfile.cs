/*
 * Per-game choices for what the app does while that game is open. They are stored in Settings
 * under "jogo." plus the executable name as a short string such as "p=1;b=1;r=1;q=1;d=0".
 * GameProfiles turns an executable into its key, loads through Parse and saves through Serialize.
 */
using System.ServiceProcess;
using System.Windows.Forms;

namespace Cylelix.Core
{
    /// <summary>
    /// O que o app faz enquanto cada jogo está aberto.
    /// </summary>
    public sealed class GameProfile
    {
        public bool Power = true;
        public bool Background = true;
        public bool Ram = true;
        public bool Quiet = true;
        public int Dns;            // Índice em NetTools.Providers.
        public bool Custom;        // Já personalizado? Serve para o padrão mudar e a escolha antiga não.
        public string Serialize() { return $"p={(Power?1:0)};b={(Background?1:0)};r={(Ram?1:0)};q={(Quiet?1:0)};d={Dns}"; }
        public static GameProfile Parse(string s)
        {
            GameProfile g = new GameProfile();
            if (string.IsNullOrEmpty(s)) return g;
            // Any non-empty stored string marks the profile as Custom, even if none of its parts
            // parse. The empty string written by Reset gives defaults with Custom false.
            g.Custom = true;
            foreach (string part in s.Split(';'))
            {
                string[] kv = part.Split('='); if (kv.Length != 2) continue;
                // A flag is true only for "1". Missing parts keep their defaults, and a Dns value
                // that fails to parse becomes 0.
                bool v = kv[1] == "1";
                switch (kv[0]) { case "p": g.Power = v; break; case "b": g.Background = v; break; case "r": g.Ram = v; break; case "q": g.Quiet = v; break; case "d": int.TryParse(kv[1], out g.Dns); break; }
            }
            return g;
        }
    }

    public static class GameProfiles
    {
        /// <summary>
        /// The key is trimmed and lowercased, and '=' and ';' are removed, so "Game.EXE " and
        /// "game.exe" share one profile.
        /// </summary>
        static string Key(string exe) { return "jogo." + (exe ?? "").Trim().ToLowerInvariant().Replace("=", "").Replace(";", ""); }
        public static GameProfile For(string exe) { return string.IsNullOrEmpty(exe) ? new GameProfile() : GameProfile.Parse(Settings.Get(Key(exe), null)); }
        public static void Save(string exe, GameProfile p)
        {
            if (string.IsNullOrEmpty(exe)) return;
            // An out-of-range Dns index is reset to 0 on the caller's own profile object before
            // saving.
            if (p.Dns < 0 || p.Dns >= NetTools.Providers.Count) p.Dns = 0;
            Settings.Set(Key(exe), p.Serialize());
            Log.Info("Perfil do jogo salvo: " + exe + " (" + p.Serialize() + ")");
        }
        public static void Reset(string exe) { if (!string.IsNullOrEmpty(exe)) Settings.Set(Key(exe), ""); }
    }
}
