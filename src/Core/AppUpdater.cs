using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Cylelix.Core
{
    /// <summary>
    /// Atualiza os outros programas pelo winget (Microsoft), que já vem no Windows 10/11.
    /// </summary>
    public static class AppUpdater
    {
        /// <summary>Página do Instalador de Aplicativos (que traz o winget) na Microsoft Store.</summary>
        public const string StoreLink = "ms-windows-store://pdp/?productid=9NBLGGH4NNS1";

        /// <summary>Caminho do winget. Precisa ser o REAL: o winget é um app do Windows
        /// (WindowsApps) e não há nenhum "winget.exe" no PATH — pelo nome puro o
        /// Process.Start falhava com "Não é possível localizar o arquivo especificado",
        /// mesmo com o winget instalado e funcionando.</summary>
        private static string _winget;
        /// <summary>
        /// The cached path is reused only while that file still exists. Otherwise the per-user
        /// alias is tried first, then package folders under Program Files sorted descending by
        /// folder name. Any source that fails to enumerate is skipped. The result is null when no
        /// candidate exists.
        /// </summary>
        public static string Winget
        {
            get
            {
                if (_winget != null && File.Exists(_winget)) return _winget;
                var lista = new List<string>();
                try { lista.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\WindowsApps\winget.exe")); } catch { }
                try
                {
                    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");
                    if (Directory.Exists(dir))
                        lista.AddRange(Directory.GetDirectories(dir, "Microsoft.DesktopAppInstaller_*_x64__8wekyb3d8bbwe")
                            .OrderByDescending(d => d)
                            .Select(d => Path.Combine(d, "winget.exe")));
                }
                catch { }
                _winget = lista.FirstOrDefault(File.Exists);
                return _winget;
            }
        }
        public static bool Available { get { return Winget != null; } }
        private const string Agree = "--accept-source-agreements";

        /// <summary>Lista o que tem atualização. `winget upgrade --include-unknown` é a
        /// forma documentada de ver TAMBÉM os apps cuja versão instalada está "desconhecida"
        /// no registro (sem ele o winget esconde, e na prática mostrava só 2 ou 3 de dezenas).
        /// A tabela é de largura fixa: separador de ---- e colunas alinhadas, então o nome e
        /// o id saem por posição de coluna.</summary>
        public static List<AppUpdate> List(Action<string> onLine = null)
        {
            var r = Shell.Run(Winget ?? throw new InvalidOperationException("O winget não está instalado neste PC."),
                              "upgrade --include-unknown " + Agree, onLine, 180000, Encoding.UTF8);
            // An exit code of -1 is treated as the 180 s limit having run out.
            if (r.ExitCode == -1) throw new InvalidOperationException("O winget demorou demais para responder. Verifique a internet e tente de novo.");
            return Parse(r.Output);
        }

        public static List<AppUpdate> Parse(string output)
        {
            var lista = new List<AppUpdate>();
            // terminais usam \r para repintar o cabeçalho (winget mostra "/|-") por cima da tabela
            var rows = (output ?? "").Split('\n').Select(l =>
            {
                int cr = l.LastIndexOf('\r');
                return cr < 0 ? l : l.Substring(cr + 1);
            }).ToList();
            // The header is the line just above the first run of 10 or more dashes. With no such
            // line, or one on the first row, the result is an empty list.
            int dash = rows.FindIndex(l => Regex.IsMatch(l.Trim(), @"^-{10,}$"));
            if (dash < 1) return lista;
            var header = rows[dash - 1];
            // Each header word marks where a column starts. Fewer than four columns means the
            // name, id, version and available columns can't all be read.
            var cols = Regex.Matches(header, @"\S+").Cast<Match>().Select(m => m.Index).ToList();
            if (cols.Count < 4) return lista;

            Func<string, int, string> cell = (l, c) =>
            {
                // A row shorter than a column's start gives an empty cell, and the last column
                // runs to the end of the line. Example: with starts 0, 20 and 40, a 30-character
                // row gives cell 1 as characters 20 to 29.
                if (c >= cols.Count || cols[c] >= l.Length) return "";
                int end = c + 1 < cols.Count ? Math.Min(cols[c + 1], l.Length) : l.Length;
                return l.Substring(cols[c], end - cols[c]).Trim();
            };

            for (int i = dash + 1; i < rows.Count; i++)
            {
                var l = rows[i];
                // o rodapé ("x atualizações disponíveis", "apenas as listadas…") encerra a tabela
                if (string.IsNullOrWhiteSpace(l) || Regex.IsMatch(l.Trim(), @"^\d+\s")) break;
                var u = new AppUpdate
                {
                    Name = cell(l, 0),
                    Id = cell(l, 1),
                    Version = cell(l, 2),
                    Available = cell(l, 3),
                    Source = cols.Count > 4 ? cell(l, 4) : "",
                };
                // Rows with no id or no available version are skipped without ending the table.
                if (u.Id.Length == 0 || u.Available.Length == 0) continue;
                lista.Add(u);
            }
            return lista;
        }

        /// <summary>Atualiza um app específico. Confirmação é feita no lado da UI.</summary>
        public static bool Upgrade(AppUpdate u, Action<string> onLine)
        {
            // Quotes are removed from the id so it can't close the quoted argument. --exact limits
            // the match to that id.
            var r = Shell.Run(Winget ?? throw new InvalidOperationException("O winget não está instalado neste PC."),
                              "upgrade --id \"" + (u.Id ?? "").Replace("\"", "") + "\" --exact --silent " + Agree + " --accept-package-agreements",
                              onLine, 1200000, Encoding.UTF8); // 20 min: pacotes grandes demoram
            Log.Info(string.Format("Atualizar {0} ({1}) {2} → {3}: código {4}", u.Name, u.Id, u.Version, u.Available, r.ExitCode));
            // Only exit code 0 counts as a successful update.
            return r.ExitCode == 0;
        }
    }
}
