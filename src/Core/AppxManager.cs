/*
 * Finds which apps from a fixed catalog of preinstalled Store packages are present, and removes
 * chosen ones through PowerShell. Scan asks PowerShell for the name of every installed Appx
 * package, sets each catalog entry's Installed flag and returns only the installed entries. These
 * are the shared Catalog objects, so the flags persist for later calls. Remove takes one of those
 * entries, removes the package by its exact name, clears the flag on success and records the
 * removal in the log and history. Installed starts false, so the list means nothing until Scan has
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cylelix.Core
{
    /// <summary>
    /// One catalog entry. Package is matched against Get-AppxPackage names by Scan and passed to
    /// -Name by Remove, so it must be the exact package name, not a display name.
    /// </summary>
    public sealed class BloatApp
    {
        /// <summary>Nome do pacote no Windows (o que o Get-AppxPackage/winget usa).</summary>
        public string Package;
        public string Name;
        /// <summary>
        /// Optional caution shown beside the entry; most catalog entries leave it null.
        /// </summary>
        public string Note;
        /// <summary>Marcado por padrão na tela.</summary>
        public bool Suggested;
        /// <summary>
        /// Set by Scan and cleared by a successful Remove; nothing else in this file sets it back
        /// to true.
        /// </summary>
        public bool Installed;
    }

    /// <summary>Apps pré-instalados da Store: lista os presentes e remove pelo PowerShell.</summary>
    public static class AppxManager
    {
        /// <summary>Marca no catálogo o que está instalado e devolve só esses.</summary>
        public static List<BloatApp> Scan()
        {
            // Output is split on both CR and LF with empty entries dropped, so CRLF line ends
            // leave no blank names. The set ignores case, so "microsoft.bingnews" still matches
            // "Microsoft.BingNews".
            var instalados = new HashSet<string>(
                Shell.PowerShell("Get-AppxPackage | ForEach-Object { $_.Name }", null, 60000).Output
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()),
                StringComparer.OrdinalIgnoreCase);
            // Every entry is reassigned, not just the matches, so an app removed since the last
            // scan goes back to false.
            foreach (var app in Catalog) app.Installed = instalados.Contains(app.Package);
            // Returns the same objects held in Catalog, not copies.
            return Catalog.Where(a => a.Installed).ToList();
        }

        public static bool Remove(BloatApp app, Action<string> onLine = null)
        {
            // A single-quoted PowerShell string escapes a quote by doubling it, so a'b becomes
            // 'a''b' and stays one literal argument.
            string pkg = app.Package.Replace("'", "''");
            // The script prints 'OK' after a removal or 'NAO_INSTALADO' when no package has that
            // name. -ErrorAction Stop makes a failed removal terminate before 'OK' is printed. The
            // timeout is 180000 ms, three minutes.
            var r = Shell.PowerShell("$p = Get-AppxPackage -Name '" + pkg + "'; if ($p) { $p | Remove-AppxPackage -ErrorAction Stop; 'OK' } else { 'NAO_INSTALADO' }", onLine, 180000);
            // Both a good process result and one of the two markers are needed. A package that was
            // already gone counts as success, so its flag is cleared too.
            bool ok = r.Ok && (r.Output.Contains("OK") || r.Output.Contains("NAO_INSTALADO"));
            if (ok)
            {
                app.Installed = false;
                Log.Info("App removido: " + app.Name);
                History.Add("app", app.Package, app.Name, null);
                return ok;
            }
            // On failure Installed keeps its value and the trimmed PowerShell output goes to the
            // warning log.
            Log.Warn("Falha ao remover " + app.Name + ": " + r.Output.Trim());
            return ok;
        }

        public static readonly List<BloatApp> Catalog = new List<BloatApp>
        {
            new BloatApp { Package = "Microsoft.BingNews", Name = "Notícias (Microsoft Start)", Suggested = true },
            new BloatApp { Package = "Microsoft.BingWeather", Name = "Clima", Suggested = false },
            new BloatApp { Package = "Microsoft.BingSearch", Name = "Pesquisa do Bing", Suggested = true },
            new BloatApp { Package = "Microsoft.GetHelp", Name = "Obter Ajuda", Suggested = true },
            new BloatApp { Package = "Microsoft.Getstarted", Name = "Dicas", Suggested = true },
            new BloatApp { Package = "Microsoft.MicrosoftSolitaireCollection", Name = "Microsoft Solitaire Collection", Suggested = true },
            new BloatApp { Package = "Microsoft.People", Name = "Pessoas", Suggested = true },
            new BloatApp { Package = "Microsoft.SkypeApp", Name = "Skype", Suggested = true },
            new BloatApp { Package = "Microsoft.MixedReality.Portal", Name = "Portal de Realidade Misturada", Suggested = true },
            new BloatApp { Package = "Microsoft.Microsoft3DViewer", Name = "Visualizador 3D", Suggested = true },
            new BloatApp { Package = "Clipchamp.Clipchamp", Name = "Clipchamp (editor de vídeo)", Suggested = false },
            new BloatApp { Package = "Microsoft.MicrosoftOfficeHub", Name = "Microsoft 365 (atalho do Office)", Suggested = true },
            new BloatApp { Package = "Microsoft.Todos", Name = "Microsoft To Do", Suggested = false },
            new BloatApp { Package = "Microsoft.WindowsFeedbackHub", Name = "Hub de Comentários", Suggested = true },
            new BloatApp { Package = "Microsoft.549981C3F5F10", Name = "Cortana (app)", Suggested = true },
            new BloatApp { Package = "Microsoft.WindowsMaps", Name = "Mapas", Suggested = true },
            new BloatApp { Package = "Microsoft.ZuneVideo", Name = "Filmes e TV", Suggested = true },
            new BloatApp { Package = "Microsoft.PowerAutomateDesktop", Name = "Power Automate", Suggested = true },
            new BloatApp { Package = "MicrosoftTeams", Name = "Teams (pessoal, antigo)", Suggested = true },
            new BloatApp { Package = "MSTeams", Name = "Microsoft Teams", Suggested = false, Note = "Remova só se não usa Teams." },
            new BloatApp { Package = "Microsoft.YourPhone", Name = "Vincular ao Celular", Suggested = false },
            new BloatApp { Package = "Microsoft.GamingApp", Name = "Xbox", Suggested = false, Note = "Necessário para Game Pass no PC." },
            new BloatApp { Package = "Microsoft.Windows.DevHome", Name = "Dev Home", Suggested = true },
            new BloatApp { Package = "Microsoft.OutlookForWindows", Name = "Outlook (novo)", Suggested = false },
            new BloatApp { Package = "SpotifyAB.SpotifyMusic", Name = "Spotify (pré-instalado)", Suggested = false },
            new BloatApp { Package = "Disney.37853FC22B2CE", Name = "Disney+", Suggested = true },
            new BloatApp { Package = "BytedancePte.Ltd.TikTok", Name = "TikTok", Suggested = true },
            new BloatApp { Package = "AmazonVideo.PrimeVideo", Name = "Prime Video", Suggested = true },
            new BloatApp { Package = "Facebook.Facebook", Name = "Facebook", Suggested = true },
            new BloatApp { Package = "Facebook.InstagramBeta", Name = "Instagram", Suggested = true },
            new BloatApp { Package = "king.com.CandyCrushSaga", Name = "Candy Crush Saga", Suggested = true },
            new BloatApp { Package = "king.com.CandyCrushSodaSaga", Name = "Candy Crush Soda Saga", Suggested = true },
        };
    }
}
