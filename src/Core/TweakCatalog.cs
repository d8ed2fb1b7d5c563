/*
 * Builds the fixed list of system tweaks the program offers, each a Tweak object (registry op set,
 * service change, composite, or a class that supplies its own) stamped by Def with id, category,
 * title, description, risk, recommended and restart flags. Build is an iterator that yields the
 * entries in display order. All runs it once, drops any tweak whose availability check returns
 * false or throws, and caches the result for ByCategory. Build-gated entries are wrapped in
 * AvailabilityWrapper, which puts a Windows build test in front of the inner tweak's own check,
 * and a few mouse and keyboard entries carry an After delegate pointing at the helpers at the
 * bottom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Windows.Forms;

namespace Cylelix.Core
{
    /// <summary>
    /// Todos os ajustes disponíveis, agrupados por categoria. Cada entrada diz o que muda no Windows,
    /// se é seguro, se reinicia algo, e como reverter.
    /// </summary>
    public static class TweakCatalog
    {
        /// <summary>
        /// Category strings are both display text and the key ByCategory matches with ordinal,
        /// case-sensitive ==, so callers must pass these exact constants.
        /// </summary>
        public const string CatDesempenho = "Desempenho";
        public const string CatJogos = "Jogos";
        public const string CatRede = "Rede";
        public const string CatPrivacidade = "Privacidade";
        public const string CatServicos = "Serviços";
        public const string CatWin11 = "Windows 11";
        public const string CatInput = "Mouse e teclado";

        // chaves de registro reutilizadas
        private const string CU_Explorer = @"Software\Microsoft\Windows\CurrentVersion\Explorer";
        /// <summary>
        /// Subkey paths are relative to the hive given with each op; below, the CU_ constants are
        /// only used with HKCU and the LM_ ones only with HKLM.
        /// </summary>
        private const string CU_Adv = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
        private const string CU_Desktop = @"Control Panel\Desktop";
        private const string LM_Mm = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
        /// <summary>
        /// LM_Games is a subkey of LM_Mm; game.priority writes to both.
        /// </summary>
        private const string LM_Games = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games";
        private const string CU_CDM = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
        private const string LM_Pol = @"SOFTWARE\Policies\Microsoft\Windows";
        private const string CU_Pol = @"Software\Policies\Microsoft\Windows";

        /// <summary>
        /// Cache behind All; stays null until the first read.
        /// </summary>
        private static List<Tweak> _all;
        /// <summary>
        /// The first access runs Build, evaluates every IsAvailable once through SafeAvailable and
        /// keeps only the survivors. Later reads return the same list instance, so availability is
        /// not rechecked while the process runs, and any change made through All is seen by every
        /// later caller.
        /// </summary>
        public static List<Tweak> All => _all ?? (_all = Build().Where(SafeAvailable).ToList());

        /// <summary>
        /// Lazy filter over All that keeps Build's yield order; an unknown category gives an empty
        /// sequence, not an error.
        /// </summary>
        public static IEnumerable<Tweak> ByCategory(string cat) => All.Where(t => t.Category == cat);

        private static bool SafeAvailable(Tweak t)
        {
            // A probe that throws any exception counts as unavailable, so one failing entry is
            // left out instead of aborting the whole catalog.
            try { return t.IsAvailable(); } catch { return false; }
        }

        // ---------------- helpers de build ----------------
        private static T Def<T>(T t, string id, string cat, string title, string desc,
                                Risk risk = Risk.Seguro, bool recommended = false, bool restart = false) where T : Tweak
        {
            // Writes the shared metadata onto the tweak and returns the same instance typed as T.
            // Defaults are Risk.Seguro, not recommended, no restart; several calls pass
            // recommended positionally as the seventh argument instead of by name.
            t.Id = id; t.Category = cat; t.Title = title; t.Description = desc;
            t.Risk = risk; t.Recommended = recommended; t.NeedsRestart = restart;
            return t;
        }

        /// <summary>
        /// True only when the power status reports no system battery; any exception reads as false.
        /// The power-plan entry evaluates it twice, once for its risk and once for recommended, so
        /// a failure gives Risk.Moderado and not recommended.
        /// </summary>
        public static bool IsDesktop
        {
            get
            {
                try { return SystemInformation.PowerStatus.BatteryChargeStatus.HasFlag(BatteryChargeStatus.NoSystemBattery); }
                catch { return false; }
            }
        }

        /// <summary>
        /// Not cached: each get reads the registry again.
        /// </summary>
        public static int WindowsBuild
        {
            get
            {
                int b;
                // If CurrentBuildNumber is missing or not a string, the as-cast yields null,
                // TryParse fails and 0 is returned, which hides every build-gated entry. Example:
                // "22631" gives 22631, which passes both the >= 22000 and the >= 22631 gates.
                int.TryParse(Reg.Get(Hive.HKLM, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber") as string, out b);
                return b;
            }
        }

        // ---------------- catálogo ----------------
        private static IEnumerable<Tweak> Build()
        {
            // ===================== DESEMPENHO =====================
            yield return Def(PowerPlan.CreateTweak(),
                "perf.powerplan", CatDesempenho, "Plano de energia Desempenho Máximo",
                "Ativa o plano oculto \"Desempenho Máximo\" do Windows: o processador não reduz a frequência " +
                "para economizar energia. Em notebooks, gasta mais bateria.",
                IsDesktop ? Risk.Seguro : Risk.Moderado, recommended: IsDesktop);

            // Six ops applied as one tweak. FontSmoothing carries "2" in both positions, in line
            // with the description's promise that text smoothing stays on.
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKCU, CU_Explorer + @"\VisualEffects", "VisualFXSetting", 3, 0),
                    RegOp.Bin(Hive.HKCU, CU_Desktop, "UserPreferencesMask", new byte[] { 0x90, 0x12, 0x03, 0x80, 0x10, 0, 0, 0 },
                                                                            new byte[] { 0x9E, 0x1E, 0x07, 0x80, 0x12, 0, 0, 0 }),
                    RegOp.Str(Hive.HKCU, CU_Desktop + @"\WindowMetrics", "MinAnimate", "0", "1"),
                    RegOp.Dword(Hive.HKCU, CU_Adv, "TaskbarAnimations", 0, 1),
                    RegOp.Dword(Hive.HKCU, @"Software\Microsoft\Windows\DWM", "EnableAeroPeek", 0, 1),
                    RegOp.Str(Hive.HKCU, CU_Desktop, "FontSmoothing", "2", "2")),
                "perf.visualfx", CatDesempenho, "Efeitos visuais no modo desempenho",
                "Desliga animações, sombras e transparências que pesam em PCs mais fracos. " +
                "Mantém o texto suavizado e as miniaturas. Vale após sair e entrar de novo na conta.", Risk.Seguro, restart: true);

            // The 100/400 pair lines up with the description's change from 400 ms to 100 ms.
            yield return Def(new RegTweak(
                    RegOp.Str(Hive.HKCU, CU_Desktop, "MenuShowDelay", "100", "400")),
                "perf.menu", CatDesempenho, "Menus abrem mais rápido",
                "Reduz a espera para abrir submenus de 400 ms para 100 ms.", Risk.Seguro, recommended: true, restart: true);

            // The same 2000/5000 pair is written once under HKLM and once under HKCU, so the tweak
            // touches both machine and user settings.
            yield return Def(new RegTweak(
                    RegOp.Str(Hive.HKLM, @"SYSTEM\CurrentControlSet\Control", "WaitToKillServiceTimeout", "2000", "5000"),
                    RegOp.Str(Hive.HKCU, CU_Desktop, "HungAppTimeout", "2000", "5000")),
                "perf.shutdown", CatDesempenho, "Desligamento mais rápido",
                "O Windows espera menos por serviços e programas travados ao desligar ou reiniciar.", Risk.Seguro, recommended: true, restart: true);

            // unchecked is needed because 0x80000001 exceeds int.MaxValue; the cast keeps the
            // 32-bit pattern, giving int -2147483647. net.throttle uses the same cast for
            // 0xFFFFFFFF, which becomes -1.
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKLM, @"SYSTEM\CurrentControlSet\Control\FileSystem", "NtfsDisableLastAccessUpdate",
                                unchecked((int)0x80000001), unchecked((int)0x80000002))),
                "perf.lastaccess", CatDesempenho, "Menos gravações no disco (último acesso)",
                "Para de gravar a data de \"último acesso\" a cada arquivo aberto. " +
                "Reduz escritas no disco sem efeito colateral para uso doméstico.", Risk.Seguro, recommended: true);

            // Mixes a per-user switch with a machine policy under LM_Pol; the policy op's second
            // value is null where the user op has 0.
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKCU, @"Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications", "GlobalUserDisabled", 1, 0),
                    RegOp.Dword(Hive.HKLM, LM_Pol + @"\AppPrivacy", "LetAppsRunInBackground", 2, null)),
                "perf.bgapps", CatDesempenho, "Bloquear apps da Microsoft Store em segundo plano",
                "Impede que apps da Store (Clima, Notícias, etc.) fiquem rodando escondidos. " +
                "Atenção: apps da Store podem parar de mostrar notificações.", Risk.Moderado);

            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKLM, @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", 1)),
                "perf.throttling", CatDesempenho, "Desativar limitação de energia (Power Throttling)",
                "Impede que o Windows reduza a velocidade de programas em segundo plano. " +
                "Melhor para quem renderiza ou faz streaming; em notebooks gasta mais bateria.", Risk.Moderado, restart: true);

            // Hibernation, like PowerPlan and UsbSuspend, supplies its own Tweak through
            // CreateTweak; Def only adds the metadata.
            yield return Def(Hibernation.CreateTweak(),
                "perf.hibernate", CatDesempenho, "Desativar hibernação (libera espaço)",
                "Apaga o arquivo hiberfil.sys, que ocupa vários GB no disco C:. " +
                "Também desliga a Inicialização Rápida. Em notebooks você perde a opção Hibernar.", Risk.Moderado);

            // ===================== JOGOS =====================
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKCU, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", 1, 1),
                    RegOp.Dword(Hive.HKCU, @"Software\Microsoft\GameBar", "AllowAutoGameMode", 1, 1)),
                "game.mode", CatJogos, "Modo de Jogo ativado",
                "O Windows prioriza o jogo aberto e evita instalar atualizações e mostrar notificações durante a partida.", Risk.Seguro, recommended: true);

            // Three ops span two HKCU keys and one HKLM policy key; the policy op again has null
            // as its second value.
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKCU, @"System\GameConfigStore", "GameDVR_Enabled", 0, 1),
                    RegOp.Dword(Hive.HKCU, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 0, 1),
                    RegOp.Dword(Hive.HKLM, @"SOFTWARE\Policies\Microsoft\Windows\GameDVR", "AllowGameDVR", 0, null)),
                "game.dvr", CatJogos, "Desativar gravação em segundo plano (Game DVR)",
                "Para a gravação automática da Xbox Game Bar, que consome GPU e disco durante os jogos. " +
                "Se você usa Win+Alt+R para gravar, deixe ligado.", Risk.Seguro, recommended: true);

            // GPU Priority has 8 in both positions, so only SystemResponsiveness and the other
            // three Games-task values differ between the two sets.
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKLM, LM_Mm, "SystemResponsiveness", 10, 20),
                    RegOp.Dword(Hive.HKLM, LM_Games, "GPU Priority", 8, 8),
                    RegOp.Dword(Hive.HKLM, LM_Games, "Priority", 6, 2),
                    RegOp.Str(Hive.HKLM, LM_Games, "Scheduling Category", "High", "Medium"),
                    RegOp.Str(Hive.HKLM, LM_Games, "SFIO Priority", "High", "Normal")),
                "game.priority", CatJogos, "Prioridade alta para jogos",
                "Faz o agendador multimídia do Windows (MMCSS) reservar mais CPU e prioridade de disco para jogos.", Risk.Seguro, recommended: true, restart: true);

            // Created here but yielded later, after the input entries. Because Build is an
            // iterator, this statement runs only when enumeration reaches it, and the order in All
            // follows the yield statements, not where objects are built.
            var hags = new RegTweak(RegOp.Dword(Hive.HKLM, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2, 1));
            // Category comes from the argument, so these input entries land in CatInput even
            // though they sit among the games entries. ApplyKeyboardNow reads KeyboardDelay back,
            // uses "1" when absent, treats unparsable text as 0 and clamps to 0..3 before calling
            // SystemParametersInfo; after this tweak, "0" gives 0.
            yield return Def(
                new RegTweak(RegOp.Str(Hive.HKCU, @"Control Panel\Keyboard", "KeyboardDelay", "0", "1")) { After = ApplyKeyboardNow },
                "input.keydelay", CatInput, "Teclado sem espera ao segurar a tecla",
                "Ao segurar uma tecla, ela começa a repetir quase na hora (atraso mínimo do Windows), como nos teclados gamer. Vale na hora.", Risk.Seguro, true);

            // Both values are "10", so this entry writes the same number either way.
            // ApplyMouseSpeedNow pushes the stored value to the session. No risk or flags are
            // passed, so Def's defaults apply.
            yield return Def(new RegTweak(RegOp.Str(Hive.HKCU, @"Control Panel\Mouse", "MouseSensitivity", "10", "10")) { After = ApplyMouseSpeedNow },
                "input.sens11", CatInput, "Ponteiro na velocidade 6 de 11 (1 para 1)",
                "Na marca 6 o ponteiro anda exatamente o que o sensor do mouse lê, sem pular pixels. Ajuste a sensibilidade pelo DPI do mouse e dentro do jogo. Vale na hora.");

            // recommended is passed positionally here as well.
            yield return Def(UsbSuspend.CreateTweak(),
                "input.usbsuspend", CatInput, "USB sem modo de economia",
                "O Windows não desliga mais as portas USB para economizar energia, então o mouse e o teclado nunca \"acordam\" com atraso. Vale na hora.", Risk.Seguro, true);

            // Def stamps the metadata on the inner RegTweak, then WithAvailability copies it into
            // a wrapper that also requires WindowsBuild >= 19041; an unreadable build (0) hides
            // the entry.
            yield return Def(
                hags, "game.hags", CatJogos, "Agendamento de GPU acelerado por hardware",
                "Deixa a placa de vídeo gerenciar a própria memória, o que reduz a latência. " +
                "Requer GPU compatível (GTX 1000 / RX 5000 ou mais nova) e reiniciar o PC.", Risk.Moderado,
                recommended: false, restart: true).WithAvailability(() => WindowsBuild >= 19041);

            // ApplyMouseNow sends MouseThreshold1, MouseThreshold2 and MouseSpeed, in that order,
            // as one three-int array. With this tweak's first values that is {0, 0, 0}; with the
            // second values it is {6, 10, 1}.
            yield return Def(new RegTweak(
                    RegOp.Str(Hive.HKCU, @"Control Panel\Mouse", "MouseSpeed", "0", "1"),
                    RegOp.Str(Hive.HKCU, @"Control Panel\Mouse", "MouseThreshold1", "0", "6"),
                    RegOp.Str(Hive.HKCU, @"Control Panel\Mouse", "MouseThreshold2", "0", "10")) { After = ApplyMouseNow },
                "game.mouse", CatJogos, "Desativar aceleração do mouse",
                "Desliga \"Aumentar precisão do ponteiro\": a mira passa a se mover sempre na mesma proporção do movimento da mão. " +
                "Preferido em jogos de tiro.", Risk.Seguro);

            // All four values live in the same GameConfigStore key that game.dvr writes, but under
            // different names, so the two entries never write the same value.
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKCU, @"System\GameConfigStore", "GameDVR_FSEBehaviorMode", 2, 0),
                    RegOp.Dword(Hive.HKCU, @"System\GameConfigStore", "GameDVR_HonorUserFSEBehaviorMode", 1, 0),
                    RegOp.Dword(Hive.HKCU, @"System\GameConfigStore", "GameDVR_FSEBehavior", 2, 0),
                    RegOp.Dword(Hive.HKCU, @"System\GameConfigStore", "GameDVR_DXGIHonorFSEWindowsCompatible", 1, 0)),
                "game.fso", CatJogos, "Desativar otimizações de tela cheia",
                "Pode reduzir o atraso de entrada em jogos DirectX 9/11 mais antigos. Em jogos DirectX 12 recentes costuma não fazer diferença. " +
                "Atenção: com isto ligado, o overlay do Cylelix (e o de outros apps) pode sumir quando o jogo está em tela cheia.", Risk.Moderado, restart: true);

            // Belongs to CatDesempenho even though it sits among the games entries; its position
            // only affects the order in All.
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKCU, CU_Explorer + @"\Serialize", "StartupDelayInMSec", 0)),
                "perf.startdelay", CatDesempenho, "Programas da inicialização abrem sem espera",
                "O Windows segura os programas que abrem com ele por alguns segundos depois de ligar. Com este ajuste, a área de trabalho fica pronta mais rápido.", Risk.Seguro, recommended: true);

            yield return Def(new RegTweak(
                    RegOp.Str(Hive.HKCU, @"Control Panel\Accessibility\StickyKeys", "Flags", "506", "510"),
                    RegOp.Str(Hive.HKCU, @"Control Panel\Accessibility\ToggleKeys", "Flags", "58", "62"),
                    RegOp.Str(Hive.HKCU, @"Control Panel\Accessibility\Keyboard Response", "Flags", "122", "126")),
                "game.stickykeys", CatJogos, "Sem a janela de \"Teclas de Aderência\" no meio do jogo",
                "Apertar Shift 5 vezes (comum em jogos) não abre mais a janela de acessibilidade que minimiza o jogo. As funções continuam disponíveis nas Configurações.", Risk.Seguro, recommended: true);

            // ===================== REDE =====================
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKLM, LM_Mm, "NetworkThrottlingIndex", unchecked((int)0xFFFFFFFF), 10)),
                "net.throttle", CatRede, "Remover limite de rede durante multimídia",
                "O Windows limita o tráfego de rede enquanto toca áudio ou vídeo. " +
                "Este ajuste remove o limite, o que ajuda em jogos online e downloads.", Risk.Seguro, recommended: true, restart: true);

            // NagleOps is passed as a method group, not called, so RegTweak receives a delegate.
            // The interface scan runs whenever RegTweak invokes it rather than while Build runs,
            // and an adapter connected later is covered only if it is invoked again.
            yield return Def(new RegTweak(NagleOps),
                "net.nagle", CatRede, "Reduzir atraso de pacotes (desativar Nagle)",
                "Envia pacotes pequenos na hora, sem agrupá-los. Pode baixar o ping em jogos online. " +
                "Aplica-se às placas de rede conectadas agora.", Risk.Moderado, restart: true);

            // A single machine-policy value under LM_Pol, with no second value given.
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKLM, LM_Pol + @"\DeliveryOptimization", "DODownloadMode", 0)),
                "net.dopeer", CatRede, "Não compartilhar atualizações com outros PCs",
                "Impede que o Windows use a sua internet para enviar atualizações para outros computadores (Otimização de Entrega P2P).", Risk.Seguro, recommended: true);

            // ===================== PRIVACIDADE =====================
            yield return Def(new CompositeTweak(
                    new RegTweak(
                        RegOp.Dword(Hive.HKLM, LM_Pol + @"\DataCollection", "AllowTelemetry", 0),
                        RegOp.Dword(Hive.HKLM, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection", "AllowTelemetry", 0),
                        RegOp.Dword(Hive.HKLM, LM_Pol + @"\DataCollection", "DoNotShowFeedbackNotifications", 1)),
                    new ServiceTweak(ServiceTweak.Disabled, "DiagTrack", "dmwappushservice")),
                "priv.telemetry", CatPrivacidade, "Desativar telemetria do Windows",
                "Reduz ao mínimo o envio de dados de uso para a Microsoft e desliga o serviço de rastreamento (DiagTrack), que roda o tempo todo.", Risk.Seguro, recommended: true);

            // The telemetry entry above groups a RegTweak and a ServiceTweak in one
            // CompositeTweak, so one Id covers three policy values and two services.
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKCU, @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0, 1),
                    RegOp.Dword(Hive.HKLM, LM_Pol + @"\AdvertisingInfo", "DisabledByGroupPolicy", 1)),
                "priv.ads", CatPrivacidade, "Desativar ID de publicidade",
                "Impede que apps usem um identificador seu para mostrar anúncios personalizados.", Risk.Seguro, recommended: true);

            // Eleven ops, all 0/1 pairs, spread across ContentDeliveryManager and
            // Explorer\Advanced in HKCU.
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKCU, CU_CDM, "SubscribedContent-338388Enabled", 0, 1),
                    RegOp.Dword(Hive.HKCU, CU_CDM, "SubscribedContent-338389Enabled", 0, 1),
                    RegOp.Dword(Hive.HKCU, CU_CDM, "SubscribedContent-353694Enabled", 0, 1),
                    RegOp.Dword(Hive.HKCU, CU_CDM, "SubscribedContent-353696Enabled", 0, 1),
                    RegOp.Dword(Hive.HKCU, CU_CDM, "SystemPaneSuggestionsEnabled", 0, 1),
                    RegOp.Dword(Hive.HKCU, CU_CDM, "SilentInstalledAppsEnabled", 0, 1),
                    RegOp.Dword(Hive.HKCU, CU_CDM, "SoftLandingEnabled", 0, 1),
                    RegOp.Dword(Hive.HKCU, CU_CDM, "OemPreInstalledAppsEnabled", 0, 1),
                    RegOp.Dword(Hive.HKCU, CU_CDM, "PreInstalledAppsEnabled", 0, 1),
                    RegOp.Dword(Hive.HKCU, CU_Adv, "ShowSyncProviderNotifications", 0, 1),
                    RegOp.Dword(Hive.HKCU, CU_Adv, "Start_IrisRecommendations", 0, 1)),
                "priv.suggestions", CatPrivacidade, "Remover anúncios e sugestões do Windows",
                "Tira propagandas do Menu Iniciar, do Explorador de Arquivos e da tela de bloqueio, e impede a instalação silenciosa de apps patrocinados.", Risk.Seguro, recommended: true);

            // Three machine-policy values under LM_Pol\System, each given a single value.
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKLM, LM_Pol + @"\System", "EnableActivityFeed", 0),
                    RegOp.Dword(Hive.HKLM, LM_Pol + @"\System", "PublishUserActivities", 0),
                    RegOp.Dword(Hive.HKLM, LM_Pol + @"\System", "UploadUserActivities", 0)),
                "priv.activity", CatPrivacidade, "Desativar histórico de atividades",
                "O Windows para de registrar os programas e arquivos que você abre e de enviar esse histórico para a nuvem.", Risk.Seguro, recommended: true);

            // Pairs a per-user setting with a per-user policy under CU_Pol.
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKCU, @"Software\Microsoft\Windows\CurrentVersion\Search", "BingSearchEnabled", 0, 1),
                    RegOp.Dword(Hive.HKCU, CU_Pol + @"\Explorer", "DisableSearchBoxSuggestions", 1)),
                "priv.bing", CatPrivacidade, "Tirar o Bing da pesquisa do Menu Iniciar",
                "A busca do Iniciar passa a procurar só no seu PC: fica mais rápida e não envia o que você digita para a internet.", Risk.Seguro, recommended: true, restart: true);

            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKCU, @"Software\Microsoft\Windows\CurrentVersion\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", 0, 1),
                    RegOp.Dword(Hive.HKCU, @"Software\Microsoft\Siuf\Rules", "NumberOfSIUFInPeriod", 0)),
                "priv.tailored", CatPrivacidade, "Desativar experiências personalizadas e pedidos de feedback",
                "Para de usar seus dados de diagnóstico para dicas e ofertas e de mostrar janelas pedindo avaliação do Windows.", Risk.Seguro, recommended: true);

            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKLM, LM_Pol + @"\Windows Search", "AllowCortana", 0)),
                "priv.cortana", CatPrivacidade, "Desativar Cortana",
                "Desliga a assistente Cortana e os processos dela em segundo plano.", Risk.Seguro, recommended: true, restart: true);

            // recommended is set explicitly to false, which matches Def's default.
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKLM, @"SOFTWARE\Policies\Microsoft\Dsh", "AllowNewsAndInterests", 0),
                    RegOp.Dword(Hive.HKLM, LM_Pol + @"\Windows Feeds", "EnableFeeds", 0)),
                "priv.widgets", CatPrivacidade, "Desativar Widgets e Notícias da barra de tarefas",
                "Remove o painel de notícias e clima, que mantém processos do navegador abertos e consome memória RAM.", Risk.Seguro, recommended: false, restart: true);

            // Copilot e Recall
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKCU, CU_Pol + @"\WindowsCopilot", "TurnOffWindowsCopilot", 1),
                    RegOp.Dword(Hive.HKLM, LM_Pol + @"\WindowsCopilot", "TurnOffWindowsCopilot", 1),
                    RegOp.Dword(Hive.HKCU, CU_Pol + @"\WindowsAI", "DisableAIDataAnalysis", 1),
                    RegOp.Dword(Hive.HKLM, LM_Pol + @"\WindowsAI", "DisableAIDataAnalysis", 1)),
                "priv.copilot", CatPrivacidade, "Desativar Copilot e Recall",
                "Desliga o Copilot integrado ao Windows e o Recall, que tira capturas de tela periódicas em PCs Copilot+.", Risk.Seguro, restart: true);

            // ===================== WINDOWS 11 =====================
            var win11 = (Func<bool>)(() => WindowsBuild >= 22000);
            // win11 is one delegate shared by several entries, so each wrapper re-reads the build
            // from the registry whenever its IsAvailable runs.
            yield return Def(new ClassicMenuTweak(),
                "w11.menu", CatWin11, "Menu do botão direito completo (clássico)",
                "Volta o menu do botão direito do Windows 10, sem precisar clicar em \"Mostrar mais opções\". " +
                "Mais rápido e com todas as opções. O Explorador de Arquivos reinicia por 1 segundo.", Risk.Seguro)
                .WithAvailability(win11);

            // Uses its own stricter gate, build 22631 or later, instead of the shared win11
            // delegate.
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKCU, CU_Explorer + @"\Advanced\TaskbarDeveloperSettings", "TaskbarEndTask", 1)),
                "w11.endtask", CatWin11, "\"Finalizar tarefa\" no botão direito da barra de tarefas",
                "Jogo travou? Clique com o botão direito no ícone dele na barra de tarefas e feche na hora, " +
                "sem abrir o Gerenciador de Tarefas.", Risk.Seguro, recommended: true)
                .WithAvailability(() => WindowsBuild >= 22631);

            // Listed under the Windows 11 category but not wrapped, so it appears on any build.
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKLM, @"SOFTWARE\Policies\Microsoft\Edge", "StartupBoostEnabled", 0),
                    RegOp.Dword(Hive.HKLM, @"SOFTWARE\Policies\Microsoft\Edge", "BackgroundModeEnabled", 0)),
                "w11.edge", CatWin11, "Edge não fica aberto escondido",
                "O Microsoft Edge deixa de ser pré-carregado ao ligar o PC e de continuar rodando depois de fechado. " +
                "Libera RAM e CPU. O Edge continua funcionando normalmente.", Risk.Seguro, recommended: true);

            // Gated by win11; the same Explorer\Advanced key is also written by priv.suggestions,
            // under different value names.
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKCU, CU_Adv, "ShowCopilotButton", 0, 1),
                    RegOp.Dword(Hive.HKCU, CU_Adv, "TaskbarMn", 0, 1)),
                "w11.taskbarbtn", CatWin11, "Tirar botões do Copilot e do Chat da barra de tarefas",
                "Barra de tarefas mais limpa. Para desligar o Copilot por completo, use também o ajuste da tela Privacidade.", Risk.Seguro, recommended: true)
                .WithAvailability(win11);

            // Shares CU_CDM with priv.suggestions but writes different value names, so each entry
            // changes only its own values.
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKCU, CU_CDM, "RotatingLockScreenOverlayEnabled", 0, 1),
                    RegOp.Dword(Hive.HKCU, CU_CDM, "SubscribedContent-338387Enabled", 0, 1),
                    RegOp.Dword(Hive.HKCU, CU_CDM, "SubscribedContent-338393Enabled", 0, 1)),
                "w11.lockads", CatWin11, "Tela de bloqueio sem anúncios e dicas",
                "Remove as \"curiosidades\", dicas e propagandas que o Windows mostra na tela de bloqueio e nas Configurações.", Risk.Seguro, recommended: true);

            // This entry and the next carry no WithAvailability, so they show on any build despite
            // the category.
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKCU, @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "EnableTransparency", 0, 1)),
                "w11.transparency", CatWin11, "Desligar transparência das janelas",
                "Menu Iniciar, barra de tarefas e janelas ficam sólidos. Alivia a placa de vídeo em PCs mais simples.", Risk.Seguro);

            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKCU, CU_Adv, "HideFileExt", 0, 1)),
                "w11.ext", CatWin11, "Mostrar a extensão dos arquivos",
                "Mostra o final do nome (.exe, .pdf, .jpg). Ajuda a perceber vírus disfarçado, como \"foto.jpg.exe\".", Risk.Seguro, recommended: true);

            // Gated by the shared win11 delegate.
            yield return Def(new RegTweak(
                    RegOp.Dword(Hive.HKCU, CU_Adv, "TaskbarAl", 0, 1)),
                "w11.left", CatWin11, "Ícones da barra de tarefas à esquerda",
                "Deixa o Menu Iniciar e os ícones no canto esquerdo, como no Windows 10. Só muda o visual.", Risk.Seguro)
                .WithAvailability(win11);

            // ===================== SERVIÇOS =====================
            yield return Def(new ServiceTweak(ServiceTweak.Disabled, "SysMain"),
                "svc.sysmain", CatServicos, "SysMain (Superfetch)",
                "Pré-carrega programas na memória. Desative só se o Windows estiver em SSD e o disco viver em 100%. Em HD comum, mantenha ligado.", Risk.Moderado);

            // Each ServiceTweak receives ServiceTweak.Disabled and one or more service names. The
            // entries from SysMain through Xbox are Risk.Moderado and not recommended, while the
            // single-service entries from Fax onward are Seguro and recommended.
            yield return Def(new ServiceTweak(ServiceTweak.Disabled, "WSearch"),
                "svc.search", CatServicos, "Indexação da Pesquisa do Windows",
                "Para de indexar arquivos em segundo plano, o que alivia disco e CPU. A busca continua funcionando, só fica mais lenta. O Outlook pode ser afetado.", Risk.Moderado);

            yield return Def(new ServiceTweak(ServiceTweak.Disabled, "Spooler"),
                "svc.print", CatServicos, "Spooler de impressão",
                "Desative só se você NÃO usa impressora nem \"Imprimir em PDF\".", Risk.Moderado);

            // One ServiceTweak covers four service names under one Id.
            yield return Def(new ServiceTweak(ServiceTweak.Disabled, "XblAuthManager", "XblGameSave", "XboxNetApiSvc", "XboxGipSvc"),
                "svc.xbox", CatServicos, "Serviços do Xbox",
                "Desative só se você não usa o app Xbox, Game Pass nem controle de Xbox.", Risk.Moderado);

            yield return Def(new ServiceTweak(ServiceTweak.Disabled, "Fax"), "svc.fax", CatServicos, "Fax",
                "Serviço de fax, sem uso na grande maioria dos PCs.", Risk.Seguro, recommended: true);
            yield return Def(new ServiceTweak(ServiceTweak.Disabled, "MapsBroker"), "svc.maps", CatServicos, "Gerenciador de mapas baixados",
                "Atualiza mapas offline do app Mapas em segundo plano.", Risk.Seguro, recommended: true);
            yield return Def(new ServiceTweak(ServiceTweak.Disabled, "RetailDemo"), "svc.retail", CatServicos, "Modo de demonstração de loja",
                "Usado só em PCs de vitrine de loja.", Risk.Seguro, recommended: true);
            yield return Def(new ServiceTweak(ServiceTweak.Disabled, "WerSvc"), "svc.wer", CatServicos, "Relatório de erros do Windows",
                "Para de coletar e enviar relatórios de travamentos para a Microsoft.", Risk.Seguro, recommended: true);
            yield return Def(new ServiceTweak(ServiceTweak.Disabled, "RemoteRegistry"), "svc.remotereg", CatServicos, "Registro remoto",
                "Impede que outros computadores alterem o registro deste PC pela rede. Mais segurança.", Risk.Seguro, recommended: true);
            yield return Def(new ServiceTweak(ServiceTweak.Disabled, "WMPNetworkSvc"), "svc.wmp", CatServicos, "Compartilhamento do Windows Media Player",
                "Compartilha sua biblioteca de mídia na rede; quase ninguém usa.", Risk.Seguro, recommended: true);
            // Last yield: Build ends here, so All holds exactly this order minus the unavailable
            // entries.
            yield return Def(new ServiceTweak(ServiceTweak.Disabled, "wisvc"), "svc.insider", CatServicos, "Programa Windows Insider",
                "Só é necessário para quem testa versões beta do Windows.", Risk.Seguro, recommended: true);
        }

        // ---------------- exceções que não são um caso simples ----------------
        private static Tweak WithAvailability(this Tweak t, Func<bool> available)
            => new AvailabilityWrapper(t, available);

        /// <summary>
        /// Produced by the private WithAvailability extension above, which lets any catalog entry
        /// add a condition; because the extension is private, it can only be used inside this
        /// class.
        /// </summary>
        private sealed class AvailabilityWrapper : Tweak
        {
            /// <summary>
            /// _inner does the real work; the wrapper only adds the _avail condition.
            /// </summary>
            private readonly Tweak _inner;
            private readonly Func<bool> _avail;
            public AvailabilityWrapper(Tweak inner, Func<bool> avail)
            {
                _inner = inner; _avail = avail;
                // Metadata is copied once, here, so it reflects whatever Def already set on inner;
                // later changes to inner's fields are not mirrored.
                Id = inner.Id; Category = inner.Category; Title = inner.Title; Description = inner.Description;
                Risk = inner.Risk; Recommended = inner.Recommended; NeedsRestart = inner.NeedsRestart;
            }
            /// <summary>
            /// Short-circuits: when _avail is false, the inner check is skipped. An exception from
            /// either side reaches SafeAvailable, which then excludes the entry.
            /// </summary>
            public override bool IsAvailable() => _avail() && _inner.IsAvailable();
            /// <summary>
            /// Applied state is taken from the inner tweak, whatever _avail says.
            /// </summary>
            public override bool IsApplied() => _inner.IsApplied();
            /// <summary>
            /// Calls the inner tweak's public Apply and Revert, because C# does not allow calling
            /// protected DoApply/DoRevert through a reference to another Tweak instance.
            /// </summary>
            protected override void DoApply() => _inner.Apply();
            protected override void DoRevert() => _inner.Revert();
        }

        /// <summary>
        /// Yields two ops for each interface subkey that looks connected. An interface with no
        /// address yields nothing, and with no connected adapter the sequence is empty.
        /// </summary>
        private static IEnumerable<RegOp> NagleOps()
        {
            // ajusta só as interfaces de rede que estão conectadas (com IP)
            foreach (var key in Reg.SubKeys(Hive.HKLM, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces"))
            {
                // The subkey name is appended to the base path, so each op targets that
                // interface's own key.
                string path = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + key;
                // Either value may be absent or stored as another type; the as-casts turn that
                // into null instead of an exception.
                string dhcp = Reg.Get(Hive.HKLM, path, "DhcpIPAddress") as string;
                string[] ip = Reg.Get(Hive.HKLM, path, "IPAddress") as string[];
                bool connected = (!string.IsNullOrEmpty(dhcp) && dhcp != "0.0.0.0") ||
                                 (ip != null && ip.Any(x => !string.IsNullOrEmpty(x) && x != "0.0.0.0"));
                if (connected)
                {
                    // Both values are single-value ops set to 1 on the connected interface's key.
                    yield return RegOp.Dword(Hive.HKLM, path, "TcpAckFrequency", 1);
                    yield return RegOp.Dword(Hive.HKLM, path, "TCPNoDelay", 1);
                }
            }
        }

        // Valores que o Windows só lê ao carregar a sessão: aplica o atual na hora, pra sentir o efeito sem relogar.
        private static void ApplyKeyboardNow() { try { int v; int.TryParse(Reg.Get(Hive.HKCU, @"Control Panel\Keyboard", "KeyboardDelay") as string ?? "1", out v); Native.SystemParametersInfo(0x17, (uint)Math.Max(0, Math.Min(3, v)), IntPtr.Zero, 0x2); } catch { } }
        /// <summary>
        /// Reads MouseSensitivity back, using "10" when absent. Unparsable text leaves v at 0,
        /// which the clamp raises to 1, and 25 would drop to 20. The value travels in the pointer
        /// argument as an IntPtr, not in uiParam, and any exception is swallowed.
        /// </summary>
        private static void ApplyMouseSpeedNow() { try { int v; int.TryParse(Reg.Get(Hive.HKCU, @"Control Panel\Mouse", "MouseSensitivity") as string ?? "10", out v); Native.SystemParametersInfo(0x71, 0, new IntPtr(Math.Max(1, Math.Min(20, v))), 0x2); } catch { } }
        /// <summary>
        /// Unlike the other two helpers, this one uses int.Parse, so non-numeric registry text
        /// throws inside the try and nothing is sent.
        /// </summary>
        private static void ApplyMouseNow()
        {
            try
            {
                // The fallbacks "1", "6" and "10" apply only when a value is absent, not when it
                // is malformed.
                string s = Reg.Get(Hive.HKCU, @"Control Panel\Mouse", "MouseSpeed") as string ?? "1";
                string t1 = Reg.Get(Hive.HKCU, @"Control Panel\Mouse", "MouseThreshold1") as string ?? "6";
                string t2 = Reg.Get(Hive.HKCU, @"Control Panel\Mouse", "MouseThreshold2") as string ?? "10";
                // Order matters: both thresholds come first, then the speed. The array goes to
                // SystemParametersInfo as its pointer argument.
                int[] curve = { int.Parse(t1), int.Parse(t2), int.Parse(s) };
                // Passes the same 0x2 flag as the other two helpers.
                Native.SystemParametersInfo(0x0004, 0, curve, 0x2);
            }
            catch { }
        }
    }
}
