/*
 * Builds the home dashboard page. It holds a cockpit gauge with a one-click optimize button, five
 * toggle tiles, three stat cards, a live performance chart, a list of pending tweaks beside a
 * system-info card, and a before/after measurement table. On the first show it creates the chart
 * series, loads hardware details in the background and computes the optimization score. On every
 * show it starts a one-second timer whose Tick samples the machine and feeds both the chart and
 * the cockpit. The shared _busy flag keeps the long actions (one-click, single apply, restore
 * point, quick clean) from overlapping, and the table compares the first snapshot returned by
 * Measurements.Load with the last.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Cylelix.Core;
using Timer = System.Windows.Forms.Timer;

namespace Cylelix.UI.Pages
{
    public class DashboardPage : Page
    {
        /// <summary>
        /// Each stat card pairs a number with one action button; the constructor wires the buttons
        /// to CreateRestore, QuickClean and FreeRam.
        /// </summary>
        private readonly StatCard _restore, _junk, _ram;
        private readonly ActionsList _actions;
        private readonly ActionCard _compareCard;
        private readonly CockpitPanel _cockpit = new CockpitPanel();
        private readonly System.Collections.Generic.List<SwitchTile> _switches = new System.Collections.Generic.List<SwitchTile>();
        private readonly PerfMonitor _monitor = new PerfMonitor();
        private readonly SystemInfoCard _sysCard = new SystemInfoCard();
        /// <summary>
        /// The first column (metric names) gets 1.6 times the width of each of the three value
        /// columns.
        /// </summary>
        private readonly InfoTable _compare = new InfoTable { ColWeights = new float[] { 1.6f, 1f, 1f, 1f } };
        /// <summary>
        /// One-second sampling clock; EveryShow starts it, while Hidden and minimizing stop it.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 1000 };
        private Perf _perf;
        /// <summary>
        /// Indexes into _monitor.AllSeries, assigned by SetupMonitor in insertion order; _iGpu
        /// stays -1 when no GPU series was added, and Tick checks for that.
        /// </summary>
        private int _iCpu = 0, _iGpu = -1, _iRam = 0, _iDisk = 0, _iNet = 0;
        /// <summary>
        /// Text shown by Tick in the chart stats and the cockpit; each one keeps its placeholder
        /// until LoadSystemInfo finishes.
        /// </summary>
        private string _cpuStat = "—", _coresStat = "—", _ramStat = "—", _gpuName = "";
        /// <summary>
        /// _busy guards the long actions, _visible records whether the page is on screen for the
        /// minimize handler, and _hasCompare tells Diff and CompareColor whether two distinct
        /// snapshots exist.
        /// </summary>
        private bool _busy, _visible, _hasCompare;

        // Para métricas em que "menor é melhor", o ganho aparece em verde.
        private readonly bool[] _lowerBetter = { true, true, true, true, true, false };

        public DashboardPage()
            : base("Olá!", "Pronto para deixar o seu PC mais rápido?")
        {
            // The dashboard header uses the hero style; UpdateGreeting later replaces its title.
            Header.Hero = true;

            _restore = new StatCard("Pontos de restauração", "shield", Theme.Good, "Criar ponto",
                                    CreateRestore);
            _junk = new StatCard("Arquivos para limpar", "sparkles", Theme.Warn, "Limpar",
                                 QuickClean);
            _ram = new StatCard("Memória RAM", "memory", Theme.Violet, "Liberar memória",
                                FreeRam);

            _cockpit.Go.Click += (s, e) => OneClick();
            Body.Add(_cockpit);

            // The Game Mode setter is synchronous; awaiting a completed task only lets this lambda
            // return a Task like the other tiles.
            _switches.Add(new SwitchTile("MODO JOGO", "Automático", "Foca o PC no jogo e desfaz tudo ao fechar.",
                () => Cylelix.Core.GameMode.AutoEnabled,
                async on => { Cylelix.Core.GameMode.AutoEnabled = on; await Task.CompletedTask; }));
            // One tile can drive several tweak ids; TweakSwitch treats them as a group.
            _switches.Add(TweakSwitch("REDE", "Turbo para jogos", "Pacotes sem atraso e sem limite de rede nos jogos.", "net.nagle", "net.throttle"));
            _switches.Add(TweakSwitch("ENERGIA", "Desempenho máximo", "O processador fica sempre na velocidade total.", "perf.powerplan"));
            // Turning weekly cleaning on or off runs inside Ui.Work with a status text that
            // matches the new state.
            _switches.Add(new SwitchTile("LIMPEZA", "Automática", "Limpa temporários sozinho, toda semana.",
                () => Cylelix.Core.AutoClean.IsEnabled,
                on => Ui.Work(on ? "Ligando a limpeza automática..." : "Desligando a limpeza automática...", () =>
                      { if (on) Cylelix.Core.AutoClean.Enable(); else Cylelix.Core.AutoClean.Disable(); })));
            _switches.Add(TweakSwitch("MOUSE", "Resposta 1:1", "Sem aceleração e USB sempre acordado.", "game.mouse", "input.usbsuspend"));
            // Row heights are passed through Theme.S rather than used as raw pixels.
            Body.Add(new HRow(Theme.S(172), _switches.ToArray()));

            Body.Add(new HRow(Theme.S(150), _restore, _junk, _ram));

            Body.Add(_monitor);

            // The list's extra link navigates to the performance page by its title, and only when
            // a main window exists.
            _actions = new ActionsList(() => Ui.Main?.Navigate("Desempenho e Jogos"));
            Body.Add(new HRow(0, _actions, _sysCard) { Weights = new[] { 1.5f, 1f } });

            _compareCard = new ActionCard("Antes x Depois",
                "Números medidos pelo próprio Windows. Para um teste justo, meça logo depois de ligar o PC, sem abrir programas.",
                "gauge");
            _compare.Header = new[] { "Métrica", "Antes", "Agora", "Diferença" };
            _compare.CellColor = CompareColor;
            _compareCard.SetExtra(_compare);
            // Measure appends a snapshot, so after the first one every new measurement becomes the
            // "Agora" column.
            _compareCard.AddButton("Medir agora", "gauge", ButtonKind.Secondary, Measure);
            _compareCard.AddButton("Gerar relatório para o cliente", "folder", ButtonKind.Primary, MakeReport);
            _compareCard.AddButton("Zerar medições", "undo", ButtonKind.Ghost, ResetMeasures);
            Body.Add(_compareCard);

            _timer.Tick += (s, e) => Tick();
            // The timer stops while the window is minimized and restarts on restore only if this
            // page is the one being shown.
            Ui.MinimizedChanged += min =>
            {
                if (min) _timer.Stop(); else if (_visible) _timer.Start();
            };
        }

        protected override void FirstShow()
        {
            // The greeting is set now and again whenever the profile changes, because the display
            // name comes from the license.
            UpdateGreeting();
            if (Ui.Main != null) Ui.Main.ProfileChanged += UpdateGreeting;
            // SetupMonitor must create _perf before Tick can sample; until then Tick returns at
            // once.
            SetupMonitor();
            // LoadSystemInfo and RefreshCards run until their first await and then finish later on
            // the UI context, so the cards fill in after the page appears.
            LoadSystemInfo();
            RefreshCards();
            RenderCompare();
        }

        private void UpdateGreeting()
        {
            var lic = Ui.Main?.License;
            var name = Account.DisplayName(lic);
            // The placeholder name "Usuário" counts as no name and gives plain "Olá!"; otherwise
            // only the first word is used, so a two-word name yields "Olá, " plus its first word.
            var first = name == "Usuário" ? null : name.Split(' ')[0];
            Header.SetTitle(first != null ? "Olá, " + first + "!" : "Olá!");
        }

        protected override void EveryShow()
        {
            _visible = true;
            _timer.Start();
            // Each show sweeps the cockpit and reloads every switch, so states changed on other
            // pages appear here.
            _cockpit.Sweep();
            foreach (var s in _switches) s.Load();
        }

        // Um ajuste pode não existir no Windows atual (ex.: USB suspend, Core Parking);
        // a verificação nunca deixa escapar exceção.
        private static bool SafeAvail(Tweak t) { try { return t.IsAvailable(); } catch { return false; } }

        /// <summary>
        /// The group is resolved on every call. Ids missing from TweakCatalog.All, or whose
        /// IsAvailable check fails, are dropped, so a two-id tile with one unavailable tweak tracks
        /// only the other.
        /// </summary>
        private SwitchTile TweakSwitch(string tag, string title, string desc, params string[] ids)
        {
            System.Func<System.Collections.Generic.List<Tweak>> list = () =>
                ids.Select(id => TweakCatalog.All.FirstOrDefault(t => t.Id == id))
                   .Where(t => t != null && SafeAvail(t)).ToList();
            // The tile reads as on only when at least one tweak is left and all of them report
            // applied; an empty group always reads as off.
            return new SwitchTile(tag, title, desc,
                () => { var l = list(); return l.Count > 0 && l.All(t => t.SafeIsApplied()); },
                async on =>
                {
                    // The safety check runs only when switching on; if it returns false, nothing
                    // is changed.
                    if (on && !await Ui.EnsureSafetyAsync()) return;
                    // A tweak that fails is logged and the others still run; the user is told
                    // instead of hearing that the feature was switched.
                    string erro = null;
                    await Ui.Work((on ? "Ligando: " : "Desligando: ") + title, () =>
                    {
                        foreach (var t in list())
                            try { if (on) t.Apply(); else t.Revert(); }
                            catch (System.Exception e) { Log.Error(t.Title, e); erro = t.Title + ": " + e.Message; }
                    });
                    if (erro != null) Ui.Error("Não foi possível alterar", erro);
                    else Ui.Status(title + (on ? " ligado." : " desligado."));
                    // Cards are refreshed whatever the outcome, because the score and pending list
                    // depend on which tweaks are applied.
                    RefreshCards();
                });
        }

        /// <summary>
        /// Stopping the timer here also stops the minimize handler from restarting it, because
        /// _visible is now false.
        /// </summary>
        public override void Hidden() { _visible = false; _timer.Stop(); }

        // ---------------- comparativo / ao vivo ----------------

        private void SetupMonitor()
        {
            // The sampler is created once per first show; Dispose releases it.
            _perf = new Perf();
            // The returned value is discarded; only the call itself happens before the first Tick
            // reads CPU usage.
            SysInfo.CpuPercent();
            _monitor.AllSeries.Clear();
            _iCpu = AddSeries("CPU", "uso da CPU");
            // The GPU series is added only when Perf reports a GPU, so every later index shifts
            // with it.
            if (_perf.HasGpu) _iGpu = AddSeries("GPU", "uso da GPU (3D)");
            _iRam = AddSeries("RAM", "memória em uso");
            _iDisk = AddSeries("Disco", "tempo ativo");
            _iNet = AddSeries("Rede", "tráfego total");
            // Network traffic has no natural ceiling, so this series auto-scales from a base
            // maximum of 100.
            _monitor.AllSeries[_iNet].AutoScale = true;
            _monitor.AllSeries[_iNet].Max = 100;
            // Values are in KB/s: 512 shows as "512 KB/s", while 2048 becomes 2048 / 1024 = "2.0
            // MB/s" (the decimal mark follows the current culture).
            _monitor.AllSeries[_iNet].Fmt = v => v < 1024 ? v.ToString("0") + " KB/s" : (v / 1024).ToString("0.0") + " MB/s";
            _monitor.Subtitle = SysInfo.CpuName();
        }

        private int AddSeries(string name, string caption)
        {
            _monitor.AllSeries.Add(new PerfMonitor.Series { Name = name, Caption = caption });
            // The index of the series just added is the last position in the list.
            return _monitor.AllSeries.Count - 1;
        }

        private void Tick()
        {
            // Ticks that arrive before SetupMonitor do nothing.
            if (_perf == null) return;
            try
            {
                // Perf is sampled first so that DiskPercent, GpuPercent and NetKBps below read the
                // same sample.
                _perf.Sample();
                var cpu = SysInfo.CpuPercent();
                var mem = SysInfo.Memory();
                int disk = _perf.DiskPercent();
                _monitor.Push(_iCpu, cpu);
                if (_iGpu >= 0) _monitor.Push(_iGpu, _perf.GpuPercent());
                _monitor.Push(_iRam, mem.LoadPercent);
                _monitor.Push(_iDisk, disk);
                _monitor.Push(_iNet, _perf.NetKBps());

                // The stats line mixes fixed hardware text from LoadSystemInfo with the live disk
                // percentage.
                _monitor.Stats = new System.Collections.Generic.List<System.Tuple<string, string>>
                {
                    System.Tuple.Create(_cpuStat, "Clock máximo"),
                    System.Tuple.Create(_coresStat, "Núcleos / threads"),
                    System.Tuple.Create(_ramStat, "Memória total"),
                    System.Tuple.Create(disk + "%", "Uso do disco"),
                };

                // The RAM card's number and bar both use the load percentage, and its caption
                // converts MB to GB, e.g. 8192 MB used of 16384 MB reads "8.0 de 16.0 GB em uso".
                _ram.SetNumber(mem.LoadPercent, v => v.ToString("0") + "%",
                    $"{mem.UsedMb / 1024.0:0.0} de {mem.TotalMb / 1024.0:0.0} GB em uso", mem.LoadPercent);

                bool hasGpu = _iGpu >= 0;
                // The main gauge shows GPU load when a GPU series exists and CPU load otherwise,
                // with the matching label and name.
                float gauge = hasGpu ? _perf.GpuPercent() : cpu;
                _cockpit.SetLive(
                    gauge,
                    hasGpu ? "PLACA DE VÍDEO" : "PROCESSADOR",
                    hasGpu ? _gpuName : _cpuStat,
                    new[] { cpu + "%", disk + "%" },
                    mem.LoadPercent,
                    "MEMÓRIA",
                    _ramStat + " no total",
                    new[] { $"{mem.UsedMb / 1024.0:0.0} GB", $"{(mem.TotalMb - mem.UsedMb) / 1024.0:0.0} GB" });
            }
            catch { }
        }

        private async Task LoadSystemInfo()
        {
            // Memory is read on the calling thread, while the six slower lookups below run in
            // parallel on the thread pool.
            var mem = SysInfo.Memory();
            var tCc = Task.Run(SysInfo.CpuCoresClock);
            var tBoot = Task.Run(SysInfo.LastBootMs);
            var tOs = Task.Run(SysInfo.OsName);
            var tGpu = Task.Run(SysInfo.GpuNames);
            var tBoard = Task.Run(SysInfo.Motherboard);
            var tDrive = Task.Run(() =>
            {
                var d = SysInfo.SystemDrive;
                return Format.Bytes(d.AvailableFreeSpace) + " livres de " + Format.Bytes(d.TotalSize);
            });
            // All lookups must finish before the rows are built, so the card is filled in a single
            // SetRows call.
            await Task.WhenAll(tCc, tBoot, tOs, tGpu, tBoard, tDrive);

            // The CPU name comes from the registry value for processor 0, with "—" when it is
            // missing and surrounding whitespace trimmed.
            string cpu = (Reg.Get(Hive.HKLM,
                @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString") as string ?? "—").Trim();
            var cc = tCc.Result;
            var boot = tBoot.Result;

            _sysCard.SetRows(new System.Collections.Generic.List<System.Tuple<string, string, string>>
            {
                System.Tuple.Create("monitor", "Sistema", tOs.Result),
                System.Tuple.Create("cpu", "Processador", cpu),
                System.Tuple.Create("gamepad", "Placa de vídeo", tGpu.Result),
                System.Tuple.Create("memory", "Memória RAM", $"{mem.TotalMb / 1024.0:0.#} GB"),
                System.Tuple.Create("grid", "Placa-mãe", tBoard.Result),
                System.Tuple.Create("disk", "Disco C:", tDrive.Result),
                System.Tuple.Create("clock", "Ligado há", Format.Duration(SysInfo.Uptime)),
                System.Tuple.Create("power", "Último boot", boot.HasValue ? Format.Seconds(boot.Value) : "não registrado"),
            });

            // Only the first entry of the comma-separated GPU list is kept, with two vendor
            // prefixes removed to keep the cockpit label short.
            _gpuName = (tGpu.Result ?? "").Split(',')[0].Replace("NVIDIA ", "").Replace("AMD ", "").Trim();
            // A clock of 3.6 gives "3.6 GHz"; zero or less keeps "—".
            _cpuStat = cc.Item2 > 0 ? cc.Item2.ToString("0.0") + " GHz" : "—";
            // The first figure comes from CpuCoresClock ("?" when not positive) and the second is
            // the logical processor count, e.g. "8 / 16".
            _coresStat = (cc.Item1 > 0 ? cc.Item1.ToString() : "?") + " / " + Environment.ProcessorCount;
            // Format "0.#" drops a zero decimal: 16384 MB gives "16 GB", while 8000 MB gives "7.8
            // GB".
            _ramStat = $"{mem.TotalMb / 1024.0:0.#} GB";
        }

        private async Task RefreshCards()
        {
            // Leitura do catálogo inteiro fora da thread da interface.
            var tPending = Task.Run(() =>
            {
                var rec = TweakCatalog.All.Where(t => t.Recommended).ToList();
                // Item1 is the number of recommended tweaks and Item2 the ones not yet applied;
                // both come from the same pass so the score stays consistent.
                return System.Tuple.Create(rec.Count, rec.Where(t => !t.SafeIsApplied()).ToList());
            });
            // Analysis of the quick-clean targets runs at most two at a time, and their byte
            // counts are summed.
            var tJunk = Task.Run(() => Cleaner.Targets.Where(t => t.QuickClean).AsParallel()
                                               .WithDegreeOfParallelism(2).Sum(t => Cleaner.Analyze(t)));
            var tPoints = Task.Run(SysInfo.RestorePointCount);
            await Task.WhenAll(tPending, tJunk, tPoints);

            int total = tPending.Result.Item1, points = tPoints.Result;
            var pending = tPending.Result.Item2;
            int applied = total - pending.Count;
            // Integer percentage with no recommended tweaks counted as 100: 15 of 20 applied gives
            // 75, and 2 of 3 gives 66.
            int score = total == 0 ? 100 : applied * 100 / total;
            _cockpit.SetScore(score, applied, total, pending.Count);
            _restore.SetNumber(points, v => v.ToString("0"),
                points == 0 ? "Nenhum ponto. Crie um antes de otimizar." : "Pontos de restauração do Windows");
            // The summed byte count arrives as a number and is cast back to long for byte
            // formatting.
            _junk.SetNumber(tJunk.Result, v => Format.Bytes((long)v),
                "Temporários, caches e logs que podem ser apagados");

            if (pending.Count > 0)
                Header.SetBadge("Otimização pendente", $"{pending.Count} ajustes recomendados disponíveis", Theme.Warn);
            else
                Header.SetBadge("PC otimizado", "Todos os ajustes recomendados estão ativos", Theme.Good);

            // Each pending tweak becomes a list item whose apply action is bound to that tweak
            // through ApplyOne.
            _actions.SetItems(pending.Select(t => new ActionsList.Item
            {
                Title = t.Title,
                Desc = FirstSentence(t.Description),
                Category = t.Category,
                GlyphChar = CategoryGlyph(t.Category),
                OnApply = () => ApplyOne(t),
            }));
        }

        private static string FirstSentence(string s)
        {
            // Cuts at the first ". " and keeps the period: "Reduz atraso. Requer reinício."
            // becomes "Reduz atraso.". A match at index 0, or none at all, returns the whole text.
            int i = s.IndexOf(". ", System.StringComparison.Ordinal);
            return i > 0 ? s.Substring(0, i + 1) : s;
        }

        private static string CategoryGlyph(string cat)
        {
            // Known category names map to specific glyphs; any other category falls back to
            // "bolt".
            switch (cat)
            {
                case "Jogos": return "gamepad";
                case "Rede": return "wifi";
                case "Privacidade": return "shield";
                case "Serviços": return "gear";
                default: return "bolt";
            }
        }

        private async Task ApplyOne(Tweak t)
        {
            // The same _busy flag as OneClick, CreateRestore and QuickClean, so a click during any
            // of them is ignored.
            if (_busy) return;
            _busy = true;
            _actions.SetBusy(true);
            try
            {
                // Returning here still runs the finally block, so the flag and the list are
                // released.
                if (!await Ui.EnsureSafetyAsync()) return;
                Exception err = null;
                await Ui.Work("Aplicando: " + t.Title, () =>
                {
                    try { t.Apply(); } catch (Exception e) { err = e; }
                });
                // The exception is captured inside the work delegate and reported here, back on
                // the awaiting context.
                if (err != null) Ui.Error("Não foi possível aplicar", err.Message);
                else Ui.Status("Aplicado: " + t.Title + (t.NeedsRestart ? ". Reinicie o PC para concluir." : ""));
                // Refreshing removes the tweak from the pending list once it reports applied and
                // updates the score.
                await RefreshCards();
            }
            finally { _busy = false; _actions.SetBusy(false); }
        }

        // ---------------- ações ----------------

        private async void OneClick()
        {
            // The catalog is read before confirming so the dialog can state how many recommended
            // tweaks will run.
            if (_busy) return;
            var tweaks = TweakCatalog.All.Where(t => t.Recommended).ToList();
            if (!Ui.Confirm("Otimização em 1 clique",
                "O Cylelix vai:\n\n" +
                "1. Medir o PC agora (para o comparativo Antes x Depois)\n" +
                "2. Criar um ponto de restauração do Windows\n" +
                "3. Limpar temporários, cache de atualizações, relatórios de erro e logs antigos\n" +
                $"4. Aplicar {tweaks.Count} ajustes recomendados (desempenho, jogos, rede, privacidade)\n\n" +
                "Leva de 1 a 3 minutos. Continuar?", "Otimizar"))
                return;
            // The cockpit button is disabled as well as the list, and the finally block re-enables
            // both on every exit path, including cancellation.
            _busy = true; _actions.SetBusy(true); _cockpit.Go.Enabled = false;
            try
            {
                // A "before" snapshot is taken only when none exist, so an earlier baseline stays
                // the first row compared.
                if (Measurements.Load().Count == 0)
                    Measurements.Save(await Ui.Work("Medindo o PC antes de otimizar...", Measurements.Take));

                if (!await Ui.EnsureSafetyAsync()) return;      // ponto de restauração que falhou cancela o resto

                // Quick-clean targets are cleaned one at a time, and the bytes freed are summed
                // for the summary.
                long freed = 0;
                foreach (var t in Cleaner.Targets.Where(x => x.QuickClean))
                    freed += (await Ui.Work("Limpando: " + t.Name, () => Cleaner.Clean(t))).BytesFreed;

                int applied = 0; bool restart = false;
                foreach (var t in tweaks)
                {
                    // Tweaks already applied are skipped. A tweak counts only if it reports
                    // applied after Apply, so failures, which are logged, and silent no-ops are
                    // not counted.
                    if (await Task.Run(t.SafeIsApplied)) continue;
                    await Ui.Work("Aplicando: " + t.Title, () => { try { t.Apply(); } catch (Exception e) { Log.Error(t.Title, e); } });
                    // A restart prompt is shown if any tweak that took effect needs one.
                    if (await Task.Run(t.SafeIsApplied)) { applied++; restart |= t.NeedsRestart; }
                }

                Ui.Status($"Otimização concluída: {Format.Bytes(freed)} liberados, {applied} ajustes aplicados.");
                Ui.Info("Otimização concluída",
                    $"• {Format.Bytes(freed)} liberados no disco\n" +
                    $"• {applied} ajustes aplicados\n\n" +
                    (restart ? "Reinicie o PC para que todos os ajustes tenham efeito. Depois, abra o Cylelix e clique em \"Medir agora\" para ver o Antes x Depois."
                             : "Clique em \"Medir agora\" para ver o Antes x Depois."));
            }
            finally { _busy = false; _actions.SetBusy(false); _cockpit.Go.Enabled = true; RenderCompare(); RefreshCards(); }
        }

        /// <summary>
        /// The busy flag and this card's button are both held until the restore-point count has
        /// been read again.
        /// </summary>
        private async void CreateRestore()
        {
            if (_busy) return;
            _busy = true; _restore.Button.Enabled = false;
            try
            {
                string err = null;
                // RestorePoint.Create returns success, and on failure its out parameter carries
                // the message, with a generic text when it is null.
                if (await Ui.Work("Criando ponto de restauração (pode levar até 1 minuto)...",
                                  () => RestorePoint.Create("IxsaLio - ponto manual", out err)))
                    Ui.Status("Ponto de restauração criado.");
                else
                    Ui.Error("Não foi possível criar", err ?? "Erro desconhecido.");
                // The count is read again whether or not creation succeeded.
                int n = await Task.Run(SysInfo.RestorePointCount);
                _restore.SetNumber(n, v => v.ToString("0"), "Pontos de restauração do Windows");
            }
            finally { _busy = false; _restore.Button.Enabled = true; }
        }

        private async void QuickClean()
        {
            if (_busy) return;
            // The target list is built once, so the confirmation shows exactly the targets that
            // will be cleaned.
            var targets = Cleaner.Targets.Where(t => t.QuickClean).ToList();
            if (!Ui.Confirm("Limpar arquivos",
                "Serão limpos:\n\n• " + string.Join("\n• ", targets.Select(t => t.Name)) +
                "\n\nPara navegadores e Lixeira, use a tela Limpeza.", "Limpar"))
                return;
            _busy = true; _junk.Button.Enabled = false;
            long freed = 0;
            try
            {
                foreach (var t in targets)
                    freed += (await Ui.Work("Limpando: " + t.Name, () => Cleaner.Clean(t))).BytesFreed;
                Ui.Status("Limpeza concluída: " + Format.Bytes(freed) + " liberados.");
                Ui.Info("Limpeza concluída", Format.Bytes(freed) + " liberados.\n\nArquivos em uso pelo Windows ficam para depois de reiniciar.");
            }
            finally { _busy = false; _junk.Button.Enabled = true; RefreshCards(); }
        }

        private async void FreeRam()
        {
            // This action does not check or set _busy; only its own button is disabled while it
            // runs.
            _ram.Button.Enabled = false;
            try
            {
                // The value returned by TrimMemory is reported as megabytes.
                long freed = await Ui.Work("Liberando memória RAM...", () => Cleaner.TrimMemory());
                Ui.Status($"{freed} MB de RAM liberados.");
            }
            finally { _ram.Button.Enabled = true; }
        }

        private async void Measure()
        {
            // The snapshot is taken inside Ui.Work and saved before the table is rebuilt, so the
            // new measurement is already the last one loaded.
            var snap = await Ui.Work("Medindo o PC...", Measurements.Take);
            Measurements.Save(snap);
            RenderCompare();
            Ui.Status("Medição salva.");
        }

        private async void MakeReport()
        {
            try
            {
                // With fewer than two snapshots there is nothing to compare, so the user must
                // confirm before the report is generated.
                if (Measurements.Load().Count < 2 &&
                    !Ui.Confirm("Relatório", "Ainda não há medição de \"Depois\". O relatório vai sair sem a tabela Antes x Depois.\n\nDica: meça antes de otimizar, reinicie o PC e meça de novo. Gerar mesmo assim?", "Gerar"))
                    return;
                var lic = Ui.Main?.License;                 // leitura na UI, ANTES do Work
                var file = await Ui.Work("Gerando relatório...", () => Report.Create(lic));
                Ui.Status("Relatório salvo na Área de Trabalho.");
                // The file path returned by Report.Create is opened for the user once it has been
                // saved.
                Report.Show(file);
            }
            catch (Exception ex) { Ui.Error("Não foi possível gerar o relatório", ex.Message); }
        }

        // ---------------- Antes x Depois ----------------

        private void ResetMeasures()
        {
            // Cancelling leaves every measurement in place; after a reset the table shows its
            // empty placeholder.
            if (!Ui.Confirm("Zerar medições", "Apagar todas as medições salvas? A próxima medição vira o novo \"Antes\".", "Zerar")) return;
            Measurements.Reset();
            RenderCompare();
        }

        private string Diff(double before, double after, string unit, string fmt)
        {
            // With only one snapshot, "before" and "now" are the same entry, so no difference is
            // shown.
            if (!_hasCompare) return "meça de novo";
            double d = after - before;
            // Near-zero changes read "igual". Otherwise the sign comes first and then the absolute
            // value, e.g. before 30.0 and after 24.5 with " s" and "0.0" give "−5.5 s".
            if (System.Math.Abs(d) < 0.0001) return "igual";
            return (d > 0 ? "+" : "−") + System.Math.Abs(d).ToString(fmt) + unit;
        }

        private void RenderCompare()
        {
            var all = Measurements.Load();
            var rows = new System.Collections.Generic.List<string[]>();
            // This must be set before the rows are built, because Diff and CompareColor both read it.
            // With a single measurement every difference reads "meça de novo".
            _hasCompare = all.Count > 1;

            // With no snapshots, a single placeholder row is shown and the default headers are
            // restored.
            if (all.Count == 0)
            {
                _compare.Header = new[] { "Métrica", "Antes", "Agora", "Diferença" };
                rows.Add(new[] { "Nenhuma medição ainda", "—", "—", "—" });
                _compare.SetRows(rows);
                _compareCard.Relayout();
                return;
            }

            var a = all.First();
            var b = all.Last();

            // Boot time appears only when the snapshot recorded it; the difference needs both
            // values and is shown in seconds.
            rows.Add(new[] { "Tempo de boot",
                a.BootMs > 0 ? Format.Seconds(a.BootMs) : "—",
                b.BootMs > 0 ? Format.Seconds(b.BootMs) : "—",
                a.BootMs > 0 && b.BootMs > 0 ? Diff(a.BootMs / 1000.0, b.BootMs / 1000.0, " s", "0.0") : "—" });
            rows.Add(new[] { "RAM em uso", a.RamUsedMb + " MB", b.RamUsedMb + " MB", Diff(a.RamUsedMb, b.RamUsedMb, " MB", "0") });
            rows.Add(new[] { "Processos abertos", a.Processes.ToString(), b.Processes.ToString(), Diff(a.Processes, b.Processes, "", "0") });
            rows.Add(new[] { "Serviços rodando", a.Services.ToString(), b.Services.ToString(), Diff(a.Services, b.Services, "", "0") });
            rows.Add(new[] { "Apps na inicialização", a.StartupApps.ToString(), b.StartupApps.ToString(), Diff(a.StartupApps, b.StartupApps, "", "0") });
            // Free space is stored in MB, converted to bytes for display and compared in GB, e.g.
            // 51200 MB compared with 53248 MB gives "+2.0 GB".
            rows.Add(new[] { "Espaço livre no C:", Format.Bytes(a.FreeDiskMb * 1024L * 1024L),
                Format.Bytes(b.FreeDiskMb * 1024L * 1024L), Diff(a.FreeDiskMb / 1024.0, b.FreeDiskMb / 1024.0, " GB", "0.0") });

            // The before/now headers carry each snapshot's day, month and time.
            _compare.Header = new[] { "Métrica", "Antes · " + a.Date.ToString("dd/MM HH:mm"), "Agora · " + b.Date.ToString("dd/MM HH:mm"), "Diferença" };
            _compare.SetRows(rows);
            _compareCard.Relayout();
        }

        private System.Drawing.Color CompareColor(int row, int col)
        {
            // Column 3 holds the text built by Diff, which starts with the true minus sign (U+2212),
            // not a hyphen. The row index selects the entry in _lowerBetter, so rows past that
            // array or past the table keep the default colour.
            if (col != 3 || !_hasCompare || row >= _lowerBetter.Length || row >= _compare.Rows.Count) return Theme.Fore;
            // The cell is read back from the table, so the colour follows the text Diff produced.
            string v = _compare.Rows[row][3];
            // Row order matches _lowerBetter: a drop in boot time (row 0) shows Good, while for
            // free disk space (row 5) a rise shows Good; "igual" and other text fall through to
            // Dim.
            if (v.StartsWith("−")) return _lowerBetter[row] ? Theme.Good : Theme.Bad;
            if (v.StartsWith("+")) return _lowerBetter[row] ? Theme.Bad : Theme.Good;
            return Theme.Dim;
        }

        protected override void Dispose(bool disposing)
        {
            // _perf is null if the page was never shown, since SetupMonitor creates it on first
            // show.
            if (disposing) { _timer.Dispose(); _perf?.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
