/*
 * Runs a fixed series of PC checks, each filling one CheckResult card, and returns the cards that
 * apply in the order RunAll calls them. Each check gets a fresh card with Id, Title and Glyph
 * already set. It fills in Status and Summary and, when something can be done, a Fix delegate,
 * help text or a settings link. GPU and memory data come from WMI inside the first check that
 * needs them and are reused by a later check through RunAll's locals. Fix delegates keep the
 * values seen during the check and run only when the screen calls them later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Cylelix.Core
{
    /// <summary>Bad = problema, Warn = atenção, Info = dica (conta como em ordem), Ok = tudo certo.</summary>
    public enum CheckStatus { Ok, Info, Warn, Bad }

    /// <summary>Um cartão do Checkup Gamer: o que foi visto e o que fazer.</summary>
    public sealed class CheckResult
    {
        /// <summary>
        /// Title and Glyph come from RunAll and the check fills the rest; a check that leaves
        /// Summary null keeps its card out of the result list.
        /// </summary>
        public string Id, Title, Summary, Detail, Glyph;
        public CheckStatus Status;
        /// <summary>Null = sem correção automática. Devolve a mensagem, ou "@disco" / "@reiniciar" para a tela agir.</summary>
        public Func<string> Fix;
        /// <summary>
        /// The fields are set in pairs by the checks: FixText labels the Fix button, LinkText goes
        /// with the settings Url, and HelpTitle goes with the step-by-step Help text.
        /// </summary>
        public string FixText, LinkText, Url, Help, HelpTitle;
    }

    /// <summary>
    /// Checkup Gamer: acha o que tira FPS sem o usuário saber (monitor abaixo do máximo, memória
    /// lenta, jogo na placa integrada, driver velho, disco cheio, reinício pendente, gravação da Game Bar).
    /// </summary>
    public static class GamerCheck
    {
        /// <summary>
        /// One video adapter as read by ReadGpus; DriverDate stays null when the WMI date is
        /// missing or cannot be parsed, and Dedicated comes from the name rules in IsDedicated.
        /// </summary>
        public sealed class GpuInfo
        {
            public string Name, DriverVersion;
            public DateTime? DriverDate;
            public bool Dedicated;
        }

        /// <summary>
        /// One memory module from Win32_PhysicalMemory: capacity in bytes, rated Speed,
        /// ConfiguredClockSpeed kept as Clock, and the SMBIOS memory type, each stored as 0 when
        /// WMI gives no value.
        /// </summary>
        sealed class Stick { public long Bytes; public int Speed, Clock, Type; }

        /// <summary>
        /// HKCU key where each value name is a full .exe path and the value holds that program's
        /// graphics preference string.
        /// </summary>
        const string GpuPrefKey = @"Software\Microsoft\DirectX\UserGpuPreferences";
        /// <summary>
        /// Bytes in a binary gigabyte (1024³), used by the disk and memory-stick thresholds.
        /// </summary>
        const long GB = 1073741824L;

        /// <summary>
        /// Runs every check in order and returns only the cards that apply; progress, which may be
        /// null, receives a status line before each check starts.
        /// </summary>
        public static List<CheckResult> RunAll(Action<string> progress)
        {
            var list = new List<CheckResult>();
            // The GPU and memory lists are read once and shared by the two checks that use each.
            List<GpuInfo> gpus = null;
            List<Stick> ram = null;
            // Wraps one check so that an exception in it cannot stop the checks after it; every
            // call starts from a new card.
            void Run(string id, string title, string glyph, string busy, Action<CheckResult> check)
            {
                progress?.Invoke(busy);
                var c = new CheckResult { Id = id, Title = title, Glyph = glyph };
                try { check(c); }
                catch (Exception ex)
                {
                    // A reading that fails is shown as such, never as a made-up value.
                    Log.Warn("Checkup (" + title + "): " + ex.Message);
                    // The card is rebuilt instead of patched so that fields the check set before
                    // it threw, such as a Fix or a Detail, do not appear on the failure card.
                    c = new CheckResult { Id = id, Title = title, Glyph = glyph, Status = CheckStatus.Info, Summary = "Não deu para conferir isto agora." };
                }
                // A check that does not apply to this PC leaves Summary empty and is not shown.
                if (c.Summary != null) list.Add(c);
            }

            // Order matters: "gpu" must run before "driver" and "ram" before "pentes", since those
            // read the lists captured here. If a reader fails, its list stays null and the later
            // check shows its own "could not read" card.
            Run("hz", "Taxa do monitor", "monitor", "Conferindo o monitor...", Monitor);
            Run("gpu", "Placa de vídeo nos jogos", "gpu", "Conferindo a placa de vídeo...", c =>
            {
                // Wmi.Guard is given null as the fallback value, and both GpuChoice and Driver
                // treat null as unreadable.
                gpus = Wmi.Guard(ReadGpus, (List<GpuInfo>)null, 8000, "placa de vídeo");
                GpuChoice(c, gpus);
            });
            Run("driver", "Driver de vídeo", "download", "Conferindo o driver de vídeo...", c => Driver(c, gpus));
            Run("ram", "Velocidade da memória", "memory", "Conferindo a memória...", c =>
            {
                ram = Wmi.Guard(ReadRam, (List<Stick>)null, 8000, "memória");
                RamSpeed(c, ram);
            });
            Run("pentes", "Pentes de memória", "memory", "Conferindo os pentes de memória...", c => Sticks(c, ram));
            Run("disco", "Espaço no disco", "disk", "Conferindo o disco...", Disk);
            Run("dvr", "Gravação em segundo plano", "gamepad", "Conferindo a Xbox Game Bar...", Dvr);
            Run("reiniciar", "Reinício do PC", "power", "Conferindo atualizações pendentes...", Reboot);
            return list;
        }

        /// <summary>Atualização do Windows esperando o PC reiniciar.</summary>
        public static bool RebootPending
        {
            get
            {
                // A pending restart is inferred from the mere presence of either key; no values
                // are read.
                return Reg.KeyExists(Hive.HKLM, @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")
                    || Reg.KeyExists(Hive.HKLM, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            }
        }

        /// <summary>Placas de vídeo pelo WMI. Quem chama põe o teto de tempo (Wmi.Guard).</summary>
        public static List<GpuInfo> ReadGpus()
        {
            var list = new List<GpuInfo>();
            // Only the three properties used are queried. Adapters are added in WMI's order, which
            // is the order GpuChoice and Driver search with FirstOrDefault.
            using (var s = new ManagementObjectSearcher("SELECT Name, DriverVersion, DriverDate FROM Win32_VideoController"))
                foreach (ManagementObject o in s.Get())
                {
                    // A missing Name becomes an empty string, which the filter below then drops.
                    string name = ((o["Name"] as string) ?? "").Trim();
                    // Same filter as SysInfo.GpuNames: the basic and remote adapters are not real cards.
                    if (name.Length == 0 || name.Contains("Basic Display") || name.Contains("Remote")) continue;
                    // DriverDate is a CIM datetime ("20230615000000.000000-000"); only the date part is used.
                    string raw = o["DriverDate"] as string;
                    DateTime d = default;
                    // Only the first eight characters are parsed. A shorter value or one that does
                    // not parse leaves DriverDate null, and Driver then passes over that card when
                    // choosing one.
                    bool dated = raw != null && raw.Length >= 8 && DateTime.TryParseExact(raw.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
                    list.Add(new GpuInfo { Name = name, DriverVersion = o["DriverVersion"] as string, DriverDate = dated ? d : (DateTime?)null, Dedicated = IsDedicated(name) });
                }
            return list;
        }

        /// <summary>
        /// Decides from the name alone, in order: the first pattern always means dedicated, a
        /// Radeon counts unless its name ends in "Graphics", and anything else must match Arc
        /// followed by an A or B and three digits. For example, "Arc(TM) A770 Graphics" is
        /// dedicated, while "Arc(TM) Graphics" and any unknown name return false.
        /// </summary>
        static bool IsDedicated(string n)
        {
            if (Regex.IsMatch(n, "NVIDIA|GeForce|Quadro", RegexOptions.IgnoreCase)) return true;
            // Integrated Radeons end in "Graphics" ("Radeon(TM) Graphics", "Radeon RX Vega 11 Graphics", "Radeon 780M Graphics").
            if (n.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0) return !n.EndsWith("Graphics", StringComparison.OrdinalIgnoreCase);
            // Intel's cards are the Arc A/B series; "Arc(TM) Graphics" alone is the integrated one.
            return Regex.IsMatch(n, @"\bArc\b.*\b[AB]\d{3}", RegexOptions.IgnoreCase);
        }

        // ---------------- monitor ----------------

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DEVMODE
        {
            /// <summary>
            /// Field order and sizes must match the native DEVMODE layout, because the struct is
            /// passed by ref and Windows fills it in place.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }

        /// <summary>
        /// Mode -1 reads the current mode; indexes 0, 1, 2… walk the modes the driver lists, and
        /// the call returns false past the last one.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool EnumDisplaySettings(string device, int mode, ref DEVMODE dm);
        /// <summary>
        /// A null device targets the primary display; the result is a DISP_CHANGE code, where 0
        /// means success.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int ChangeDisplaySettingsEx(string device, ref DEVMODE dm, IntPtr hwnd, int flags, IntPtr param);

        /// <summary>
        /// Throws when Windows reports no mode; inside Run this becomes the unreadable card, and
        /// inside a Fix it reaches whoever invoked the fix.
        /// </summary>
        static DEVMODE CurrentMode()
        {
            // dmSize must be set before the call, and it is computed from the managed layout.
            var dm = new DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) };
            // -1 = ENUM_CURRENT_SETTINGS of the primary monitor.
            if (!EnumDisplaySettings(null, -1, ref dm)) throw new InvalidOperationException("O Windows não informou o modo do monitor.");
            return dm;
        }

        static void Monitor(CheckResult c)
        {
            var cur = CurrentMode();
            int hz = cur.dmDisplayFrequency, best = hz;
            // A separate buffer is used for the walk so that cur still holds the active mode to
            // compare against.
            var dm = new DEVMODE { dmSize = cur.dmSize };
            // The highest rate the driver offers at the current resolution, interlaced modes (flag 2) left out.
            for (int i = 0; EnumDisplaySettings(null, i, ref dm); i++)
                if (dm.dmPelsWidth == cur.dmPelsWidth && dm.dmPelsHeight == cur.dmPelsHeight && (dm.dmDisplayFlags & 2) == 0)
                    best = Math.Max(best, dm.dmDisplayFrequency);
            // best starts at the current rate and can only grow, so this branch runs only when a
            // strictly faster mode exists at the same resolution.
            if (best > hz)
            {
                // 60 against 144 is a problem; 144 against 165 is only worth a look.
                c.Status = best - hz >= 30 ? CheckStatus.Bad : CheckStatus.Warn;
                c.Summary = "Seu monitor aceita " + best + " Hz, mas está em " + hz + " Hz.";
                c.Detail = "Em " + hz + " Hz você só vê " + hz + " quadros por segundo, mesmo que o jogo faça mais.";
                c.FixText = "Usar " + best + " Hz";
                // The fix reads the current mode again instead of reusing cur, so the resolution
                // and other fields are whatever is active when the button is pressed; only the
                // frequency is marked as changed.
                c.Fix = () =>
                {
                    var m = CurrentMode();
                    m.dmDisplayFrequency = best;
                    m.dmFields = 0x400000;   // DM_DISPLAYFREQUENCY
                    // 1 = CDS_UPDATEREGISTRY, so the rate stays after a restart. DISP_CHANGE_RESTART (1) asks for one.
                    int r = ChangeDisplaySettingsEx(null, ref m, IntPtr.Zero, 1, IntPtr.Zero);
                    // Any other result, including negative failure codes, becomes an exception
                    // carrying the code for the caller to show.
                    if (r != 0 && r != 1) throw new InvalidOperationException("O Windows recusou " + best + " Hz (código " + r + ").");
                    Log.Info("Monitor: " + hz + " Hz → " + best + " Hz");
                    return "Monitor agora em " + best + " Hz." + (r == 1 ? " Reinicie o PC para valer." : "");
                };
            }
            else if (hz <= 60)
            {
                // Reached when no faster mode exists. At 60 Hz or below, the cable or port may be
                // the limit rather than the monitor, so only help text is offered and no Fix.
                c.Status = CheckStatus.Info;
                c.Summary = "Monitor em " + hz + " Hz, o máximo que ele oferece.";
                c.Detail = "Se o seu monitor é de 144 Hz ou mais e só aparece " + hz + " Hz, o cabo ou a entrada podem ser o limite.";
                c.HelpTitle = "Monitor rápido preso em 60 Hz";
                c.Help = "1. Ligue o cabo do monitor na placa de vídeo, não na placa-mãe.\n2. Use cabo DisplayPort ou HDMI 2.0 (ou mais novo).\n3. Rode o checkup de novo: a taxa maior passa a aparecer e dá para corrigir com 1 clique.";
            }
            else
            {
                c.Status = CheckStatus.Ok;
                c.Summary = "Monitor em " + hz + " Hz, o máximo que ele oferece.";
            }
        }

        // ---------------- placa de vídeo ----------------

        static void GpuChoice(CheckResult c, List<GpuInfo> gpus)
        {
            // Null from the reader and an empty list get the same card. Otherwise, a card appears
            // only on a PC with both kinds of card.
            if (gpus == null || gpus.Count == 0) { c.Status = CheckStatus.Info; c.Summary = "Não foi possível ler as placas de vídeo."; return; }
            // Only the first card of each kind is used; with two dedicated cards and one
            // integrated card, the second dedicated card is ignored.
            var ded = gpus.FirstOrDefault(g => g.Dedicated);
            var igp = gpus.FirstOrDefault(g => !g.Dedicated);
            // Only a PC with both an integrated and a dedicated card can open a game on the wrong one.
            if (ded == null || igp == null) return;
            // The link and help are set for every two-card PC, whatever status the branches below
            // choose.
            c.LinkText = "Abrir configurações de gráficos";
            c.Url = "ms-settings:display-advancedgraphics";
            c.HelpTitle = "Escolher a placa de um jogo";
            c.Help = "1. Abra Configurações > Sistema > Tela > Elementos gráficos.\n2. Adicione o jogo (o .exe) se ele não estiver na lista.\n3. Em Opções, escolha \"Alto desempenho\" (" + ded.Name + ") e salve.";
            // Candidates are the known games' paths that exist on disk, merged without regard to
            // case so that an exe listed both built-in and custom is counted once.
            var games = GameMode.BuiltIn.Concat(GameMode.CustomGames).Select(g => g.Path)
                .Where(p => !string.IsNullOrEmpty(p) && File.Exists(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // "GpuPreference=2" is the "Alto desempenho" choice of the Windows graphics settings.
            var loose = games.Where(p => ((Reg.Get(Hive.HKCU, GpuPrefKey, p) as string) ?? "").IndexOf("GpuPreference=2;", StringComparison.OrdinalIgnoreCase) < 0).ToList();
            // loose is computed before these branches. A game with no stored value reads as an
            // empty string and counts as loose, as does one set to "GpuPreference=1;".
            if (games.Count == 0)
            {
                c.Status = CheckStatus.Info;
                c.Summary = "Este PC tem duas placas: " + igp.Name + " e " + ded.Name + ".";
                c.Detail = "Ainda não há jogo conhecido com o caminho do .exe para conferir. Adicione os seus no Modo Jogo.";
            }
            else if (loose.Count == 0)
            {
                c.Status = CheckStatus.Ok;
                c.Summary = "Os jogos abrem na " + ded.Name + ".";
            }
            else
            {
                c.Status = CheckStatus.Warn;
                // Singular or plural wording follows the count; two loose games give "2 jogos
                // podem abrir na …".
                c.Summary = (loose.Count == 1 ? "1 jogo pode abrir" : loose.Count + " jogos podem abrir") + " na " + igp.Name + " em vez da " + ded.Name + ".";
                c.Detail = "Sem uma escolha salva, o Windows decide sozinho e às vezes fica com a placa mais fraca.";
                c.FixText = "Usar a placa dedicada";
                // The fix works on the loose list captured at check time, so games added later are
                // covered only after the checkup runs again.
                c.Fix = () =>
                {
                    foreach (string exe in loose)
                    {
                        string cur = (Reg.Get(Hive.HKCU, GpuPrefKey, exe) as string) ?? "";
                        // Other settings kept in the same value (e.g. "SwapEffectUpgradeEnable=1;") stay as they are.
                        string v = Regex.Replace(cur, @"GpuPreference=\d+;?", "", RegexOptions.IgnoreCase) + "GpuPreference=2;";
                        // Every existing GpuPreference entry is removed first, so exactly one
                        // entry remains, always at the end. For example,
                        // "SwapEffectUpgradeEnable=1;GpuPreference=1;" becomes
                        // "SwapEffectUpgradeEnable=1;GpuPreference=2;".
                        Reg.Apply(RegOp.Str(Hive.HKCU, GpuPrefKey, exe, v));
                    }
                    Log.Info("Placa dedicada para " + loose.Count + " jogo(s)");
                    return (loose.Count == 1 ? "1 jogo passa" : loose.Count + " jogos passam") + " a usar a " + ded.Name + ". Vale na próxima vez que ele abrir.";
                };
            }
        }

        /// <summary>
        /// gpus is null when the gpu check could not read the cards; the ?. chain then yields null
        /// and the card reports the date as unreadable.
        /// </summary>
        static void Driver(CheckResult c, List<GpuInfo> gpus)
        {
            // A dedicated card with a known date wins over any other card, as in the tray alert.
            var g = gpus?.FirstOrDefault(x => x.Dedicated && x.DriverDate != null) ?? gpus?.FirstOrDefault(x => x.DriverDate != null);
            if (g == null) { c.Status = CheckStatus.Info; c.Summary = "Não foi possível ler a data do driver de vídeo."; return; }
            // Months are approximated as 30.4 days and truncated: 150 days gives 4.93, so 4 months
            // and Ok; 153 days gives 5 and Warn; 365 days gives 12 and Bad.
            int months = (int)((DateTime.Now - g.DriverDate.Value).TotalDays / 30.4);
            c.Status = months >= 12 ? CheckStatus.Bad : months >= 5 ? CheckStatus.Warn : CheckStatus.Ok;
            // Ages under one month are left out of the text, and exactly one month uses the
            // singular.
            c.Summary = "Driver da " + g.Name + " de " + g.DriverDate.Value.ToString("dd/MM/yyyy") + (months >= 1 ? " (" + months + (months == 1 ? " mês)." : " meses).") : ".");
            // A current driver gets no detail, link or help text.
            if (c.Status == CheckStatus.Ok) return;
            c.Detail = "Driver novo costuma trazer mais FPS e corrigir travadas nos jogos lançados depois dele.";
            c.LinkText = "Procurar no Windows Update";
            c.Url = "ms-settings:windowsupdate-optionalupdates";
            c.HelpTitle = "Atualizar o driver";
            c.Help = "Use o programa do fabricante da placa: NVIDIA app (GeForce), AMD Software: Adrenalin Edition (Radeon) ou Intel Driver & Support Assistant. Ele baixa e instala o driver certo; depois, reinicie o PC.";
        }

        // ---------------- memória ----------------

        static List<Stick> ReadRam()
        {
            var list = new List<Stick>();
            // Missing WMI values become 0 through the ?? defaults, and the checks treat 0 as
            // unknown.
            using (var s = new ManagementObjectSearcher("SELECT Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType FROM Win32_PhysicalMemory"))
                foreach (ManagementObject o in s.Get())
                    list.Add(new Stick { Bytes = Convert.ToInt64(o["Capacity"] ?? 0L), Speed = Convert.ToInt32(o["Speed"] ?? 0), Clock = Convert.ToInt32(o["ConfiguredClockSpeed"] ?? 0), Type = Convert.ToInt32(o["SMBIOSMemoryType"] ?? 0) });
            return list;
        }

        /// <summary>
        /// clock is the speed the memory runs at and rated is the speed the sticks claim; their
        /// gap, the DDR type and the kind of PC decide the status.
        /// </summary>
        static void RamSpeed(CheckResult c, List<Stick> ram)
        {
            // The slowest stick sets the pace; the rated speed is the best the sticks report.
            int clock = ram == null ? 0 : ram.Select(s => s.Clock > 0 ? s.Clock : s.Speed).Where(v => v > 0).DefaultIfEmpty(0).Min();
            // rated uses only Speed, so a stick that reports no Speed adds 0 and never lowers the
            // maximum.
            int rated = ram == null ? 0 : ram.Select(s => s.Speed).DefaultIfEmpty(0).Max();
            if (clock == 0) { c.Status = CheckStatus.Info; c.Summary = "Não foi possível ler a velocidade da memória."; return; }
            // SMBIOS memory types: 24 = DDR3, 26 = DDR4, 34 = DDR5.
            int type = ram.Select(s => s.Type).FirstOrDefault(t => t > 0);
            string ddr = type == 34 ? "DDR5" : type == 26 ? "DDR4" : type == 24 ? "DDR3" : "Memória";
            c.Summary = ddr + " a " + clock + " MT/s.";
            c.HelpTitle = "Como ligar o XMP / EXPO";
            // Help is set before the branches and cleared again in the Ok branch.
            c.Help = "1. Reinicie e entre na BIOS (tecla Del ou F2 logo ao ligar).\n2. Procure XMP, DOCP ou EXPO e escolha o Perfil 1.\n3. Salve e saia (F10). Se o PC não ligar direito, ele volta sozinho ao normal depois de algumas tentativas.";
            // The gap must exceed 100 MT/s before it counts: rated 3600 at clock 2133 is Bad,
            // while rated 3200 at clock 3200 is not.
            if (rated > clock + 100)
            {
                c.Status = CheckStatus.Bad;
                c.Summary = ddr + " a " + clock + " MT/s, mas os pentes aguentam " + rated + " MT/s.";
                c.Detail = "Memória lenta segura o processador e derruba o FPS mínimo. Falta ligar o perfil de velocidade (XMP/EXPO) na BIOS.";
            }
            // Base JEDEC speeds on a desktop usually mean the XMP/EXPO profile was never turned on.
            else if (TweakCatalog.IsDesktop && ((type == 26 && clock <= 2400) || (type == 34 && clock <= 4800)))
            {
                // Only DDR4 at 2400 or below and DDR5 at 4800 or below on a desktop reach here;
                // non-desktops and DDR3 fall through to Ok.
                c.Status = CheckStatus.Warn;
                c.Detail = "É a velocidade básica. Se os seus pentes são vendidos como mais rápidos, falta ligar o XMP/EXPO na BIOS.";
            }
            else { c.Status = CheckStatus.Ok; c.Help = c.HelpTitle = null; }
        }

        /// <summary>
        /// Each WMI module entry counts as one stick, and the total is the sum of their capacities
        /// in binary gigabytes.
        /// </summary>
        static void Sticks(CheckResult c, List<Stick> ram)
        {
            if (ram == null || ram.Count == 0) { c.Status = CheckStatus.Info; c.Summary = "Não foi possível ler os pentes de memória."; return; }
            double gb = ram.Sum(s => s.Bytes) / (double)GB;
            // The pt-BR culture gives a comma decimal: 7.9 GB shows as "7,9 GB" and exactly 16 GB
            // as "16 GB".
            string total = gb.ToString("0.#", CultureInfo.GetCultureInfo("pt-BR")) + " GB";
            c.Summary = (ram.Count == 1 ? "1 pente" : ram.Count + " pentes") + ", " + total + " no total.";
            c.HelpTitle = "Memória para jogos";
            // The tiers sit a little below 8 and 16 so that a total slightly under either is still
            // treated as that size. The order of the tests matters: a single 4 GB stick is Bad,
            // not Warn.
            if (gb < 7.5)
            {
                c.Status = CheckStatus.Bad;
                c.Detail = "Pouca memória para os jogos de hoje: o Windows passa a usar o disco e o jogo trava.";
                c.Help = "Coloque mais memória, do mesmo tipo e velocidade da atual, até chegar a 16 GB. O manual da placa-mãe (ou do notebook) diz quanto cabe.";
            }
            else if (ram.Count == 1)
            {
                c.Status = CheckStatus.Warn;
                c.Detail = "Com um pente só a memória trabalha em canal simples, com metade da velocidade. Pesa mais ainda com vídeo integrado.";
                c.Help = "Compre um pente igual ao atual (mesma capacidade e velocidade) e encaixe no slot que o manual indica para canal duplo (normalmente A2 e B2).";
            }
            else if (gb < 15.5) { c.Status = CheckStatus.Info; c.Detail = "Dá para jogar; 16 GB é o ideal para os jogos de hoje com navegador e Discord abertos."; c.HelpTitle = null; }
            else { c.Status = CheckStatus.Ok; c.HelpTitle = null; }
        }

        // ---------------- disco, Game Bar, reinício ----------------

        static void Disk(CheckResult c)
        {
            // Only the system drive is judged.
            var d = SysInfo.SystemDrive;
            long free = d.AvailableFreeSpace, total = d.TotalSize;
            double pct = free * 100.0 / total;
            // Bad when under 10 GB free or under 5 percent free, Warn when under 15 percent: 40 GB
            // free of 500 GB is 8 percent and Warn, while 30 GB free of 1000 GB is 3 percent and
            // Bad even though it is above 10 GB.
            c.Status = free < 10 * GB || pct < 5 ? CheckStatus.Bad : pct < 15 ? CheckStatus.Warn : CheckStatus.Ok;
            c.Summary = Format.Bytes(free) + " livres de " + Format.Bytes(total) + " no disco " + d.Name.TrimEnd('\\') + ".";
            if (c.Status == CheckStatus.Ok) return;
            c.Detail = "Com o disco quase cheio o Windows fica sem espaço para a memória virtual, e os jogos travam ao carregar e ao atualizar.";
            c.FixText = "Ver o que ocupa espaço";
            // No work happens here; the marker lets the screen open its own disk view.
            c.Fix = () => "@disco";
        }

        /// <summary>
        /// Depends on a catalog tweak with Id "game.dvr": without one no card is shown, and its
        /// applied state chooses between Ok and Warn.
        /// </summary>
        static void Dvr(CheckResult c)
        {
            var t = TweakCatalog.All.FirstOrDefault(x => x.Id == "game.dvr");
            if (t == null) return;
            if (t.SafeIsApplied()) { c.Status = CheckStatus.Ok; c.Summary = "A Xbox Game Bar não grava os jogos em segundo plano."; return; }
            c.Status = CheckStatus.Warn;
            c.Summary = "A Xbox Game Bar grava os seus jogos o tempo todo, em segundo plano.";
            c.Detail = "Essa gravação usa placa de vídeo e disco durante a partida. Se você grava jogadas com Win+Alt+G, deixe como está.";
            c.FixText = "Desligar a gravação";
            // The fix applies the same catalog tweak that decided the status, so a second checkup
            // reports Ok once it has run.
            c.Fix = () => { t.Apply(); return "Gravação em segundo plano desligada. Dá para desfazer no Histórico."; };
        }

        /// <summary>
        /// A pending update takes precedence over uptime. Both cases share the Warn status and
        /// restart fix set after the branches, while the Ok branch returns early to skip them.
        /// </summary>
        static void Reboot(CheckResult c)
        {
            var up = SysInfo.Uptime;
            if (RebootPending)
            {
                c.Summary = "O Windows instalou atualizações e está esperando reiniciar.";
                c.Detail = "Até reiniciar, a atualização fica pela metade e pode continuar trabalhando durante o jogo.";
            }
            else if (up.TotalDays >= 7)
            {
                // Days are truncated, so 7.9 days shows as 7.
                c.Summary = "O PC está ligado há " + (int)up.TotalDays + " dias.";
                c.Detail = "Reiniciar limpa a memória e deixa os jogos mais lisos.";
            }
            else { c.Status = CheckStatus.Ok; c.Summary = "Nenhuma atualização esperando reinício."; return; }
            c.Status = CheckStatus.Warn;
            c.FixText = "Reiniciar agora";
            c.Fix = () => "@reiniciar";
        }
    }
}
