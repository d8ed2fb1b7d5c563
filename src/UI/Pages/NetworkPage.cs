using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI.Pages
{
    /// <summary>
    /// Página "Rede": escolher e testar o DNS, medir a qualidade da conexão, limpar o cache DNS,
    /// redefinir a rede e os ajustes da categoria "Rede".
    /// </summary>
    public class NetworkPage : Page
    {
        readonly ActionCard _dnsCard;
        readonly List<ListRow> _dnsRows = new List<ListRow>();
        readonly ActionCard _quality;
        readonly List<TweakRow> _rows = new List<TweakRow>();
        double? _currentMs;
        bool _tested, _busy;

        public NetworkPage()
            : base("Rede", "DNS mais rápido, menos atraso em jogos online e reparo da conexão.")
        {
            Header.AddButton("Testar DNS", "gauge", ButtonKind.Primary, () => TestDns());

            Body.Add(new SectionHeader("DNS", "O DNS traduz o nome de sites e servidores de jogos em endereços. Um DNS rápido faz tudo começar a carregar mais cedo."));
            _dnsCard = new ActionCard("DNS em uso", "Lendo...", "wifi");
            _dnsCard.AddButton("Testar velocidade", "gauge", ButtonKind.Primary, () => TestDns());
            Body.Add(_dnsCard);
            for (int i = 0; i < NetTools.Providers.Count; i++)
            {
                var p = NetTools.Providers[i];
                int idx = i;
                var row = new ListRow("wifi", p.Name, p.IsAuto ? "O DNS que a sua internet entrega (roteador ou provedor)" : p.V4[0] + " e " + p.V4[1], "—", "Usar", () => UseDns(idx));
                _dnsRows.Add(row);
                Body.Add(row);
            }

            Body.Add(new SectionHeader("Qualidade da conexão", "Feche downloads e streams antes para um resultado justo."));
            _quality = new ActionCard("Teste de conexão",
                "Ping, variação e perda de pacotes até um servidor de referência. O teste de lag mede também quanto o ping sobe quando a internet está cheia.", "gauge");
            _quality.AddButton("Testar conexão", "gauge", ButtonKind.Primary, () => TestQuality());
            _quality.AddButton("Teste de lag (uns 25 s)", "chart", ButtonKind.Secondary, () => TestBloat());
            Body.Add(_quality);

            Body.Add(new SectionHeader("Reparo", null));
            var flush = new ActionCard("Limpar o cache DNS",
                "Apaga os endereços guardados pelo Windows. Resolve site que não abre ou jogo que não acha o servidor depois de uma mudança.", "sparkles");
            flush.AddButton("Limpar cache", "sparkles", ButtonKind.Secondary, () => Flush());
            var reset = new ActionCard("Redefinir a rede",
                "Volta o Winsock e o TCP/IP ao padrão do Windows. Use quando a internet não funciona de jeito nenhum. Precisa reiniciar o PC depois.", "refresh");
            reset.AddButton("Redefinir a rede", "refresh", ButtonKind.Danger, () => Reset());
            Body.Add(new HRow(0, flush, reset));

            var items = TweakCatalog.ByCategory(TweakCatalog.CatRede).ToList();
            if (items.Count > 0)
            {
                Body.Add(new SectionHeader("Ajustes de rede", null));
                foreach (var t in items) { var row = new TweakRow(t); Ui.BindTweakRow(row); _rows.Add(row); }
                TweaksPage.AddInColumns(Body, _rows);
            }
        }

        protected override void FirstShow()
        {
            Ui.LoadStates(_rows);
            _ = RefreshDns();
        }

        async Task RefreshDns()
        {
            string current = await Task.Run(() => { try { return NetTools.CurrentProviderName(); } catch { return "—"; } });
            // Only providers with a measured time compete for fastest; the automatic one never does.
            var best = NetTools.Providers.Where(x => !x.IsAuto && x.LastMs.HasValue).OrderBy(x => x.LastMs).FirstOrDefault();
            _dnsCard.Body = "Em uso: " + current + (_currentMs.HasValue ? string.Format(" · {0:0} ms", _currentMs) : "") +
                (best != null ? "\nO mais rápido daqui: " + best.Name + string.Format(" ({0:0} ms)", best.LastMs) :
                 _tested ? "\nNenhum servidor respondeu. Confira a internet." : "\nClique em Testar velocidade para medir cada servidor.");
            _dnsCard.Relayout();
            for (int i = 0; i < _dnsRows.Count; i++)
            {
                var p = NetTools.Providers[i];
                var row = _dnsRows[i];
                // The automatic entry is in use whenever the server is not one of the list.
                bool inUse = p.IsAuto ? current.StartsWith(p.Name) : current == p.Name;
                row.RightText = p.IsAuto ? "" : p.LastMs.HasValue ? string.Format("{0:0} ms", p.LastMs) : _tested ? "sem resposta" : "—";
                row.RightColor = p == best ? Theme.Good : p.LastMs.HasValue || !_tested ? Theme.Fore : Theme.Bad;
                row.Button.Text = inUse ? "Em uso" : "Usar";
                row.Button.Enabled = !inUse;
                row.PerformLayout();
                row.Invalidate();
            }
        }

        async Task TestDns()
        {
            if (_busy) return;
            _busy = true;
            try
            {
                await Ui.Work("Testando a velocidade dos servidores DNS...", () =>
                {
                    string cur = NetTools.CurrentDnsServer();
                    _currentMs = cur == null ? (double?)null : NetTools.MeasureDns(cur);
                    foreach (var p in NetTools.Providers.Where(x => !x.IsAuto))
                        p.LastMs = NetTools.MeasureDns(p.V4[0]);
                });
                _tested = true;
            }
            catch (Exception ex) { Ui.Error("Teste de DNS", ex.Message); }
            finally { _busy = false; }
            await RefreshDns();
        }

        async Task UseDns(int i)
        {
            if (_busy) return;
            _busy = true;
            var p = NetTools.Providers[i];
            try
            {
                // The automatic provider passes null, which hands DNS back to the network.
                await Ui.Work("Alterando DNS...", () => NetTools.SetDns(null, p.IsAuto ? null : new[] { p.V4[0], p.V4[1] }));
                Ui.Status(p.IsAuto ? "DNS automático de volta." : "DNS trocado para " + p.Name + ".", false);
            }
            catch (Exception ex) { Ui.Error("Não foi possível alterar o DNS", ex.Message); }
            finally { _busy = false; }
            await RefreshDns();
        }

        async Task TestQuality()
        {
            if (_busy) return;
            _busy = true;
            try
            {
                // Cloudflare first and Google when it does not answer, both reference servers.
                PingResult r = await Ui.Work("Testando a conexão...", () =>
                {
                    PingResult x = null;
                    foreach (var id in new[] { "cloudflare", "google" })
                    {
                        x = PingTest.Run(PingTest.Targets.First(t => t.Id == id));
                        if (x.Avg.HasValue) break;
                    }
                    return x;
                });
                _quality.Note = r.Avg.HasValue
                    ? string.Format("{0}: ping {1:0} ms · variação {2:0.0} ms · perda {3:0}% ({4}, por {5}).", r.Quality, r.Avg, r.Jitter, r.LossPct, r.Target.Name, r.Method)
                    : r.Intercepted ? "Não deu para medir: um proxy, VPN ou antivírus respondeu no lugar do servidor."
                    : "Sem resposta da internet. Confira o cabo ou o Wi-Fi.";
                _quality.Relayout();
            }
            catch (Exception ex) { Ui.Error("Teste de conexão", ex.Message); }
            finally { _busy = false; }
        }

        async Task TestBloat()
        {
            if (_busy) return;
            _busy = true;
            try
            {
                BloatResult b = await Ui.Work("Testando o lag da sua internet (uns 25 segundos)...", () => Bufferbloat.Run());
                _quality.Note = b.Ok
                    ? string.Format("Nota {0}: parado {1:0} ms · baixando {2:0} ms · enviando {3:0} ms ({4} / {5} Mbps). {6}", b.Grade, b.Idle, b.Down, b.Up, b.DownMbps, b.UpMbps, b.Verdict)
                    : b.Msg;
                _quality.Relayout();
            }
            catch (Exception ex) { Ui.Error("Teste de lag", ex.Message); }
            finally { _busy = false; }
        }

        async Task Flush()
        {
            try
            {
                await Ui.Work("Limpando cache DNS...", () => NetTools.FlushDns());
                Ui.Status("Cache DNS limpo.", false);
            }
            catch (Exception ex) { Ui.Error("Não foi possível limpar o cache DNS", ex.Message); }
        }

        async Task Reset()
        {
            if (_busy || !Ui.Confirm("Redefinir a rede",
                "Vai rodar: netsh winsock reset, netsh int ip reset e ipconfig /flushdns.\n\n" +
                "Configurações manuais de IP e de VPN podem precisar ser refeitas. Depois é preciso reiniciar o PC.", "Redefinir", true))
                return;
            _busy = true;
            try
            {
                await Ui.Work("Redefinindo a rede...", () => NetTools.ResetNetwork(null));
                Ui.Info("Rede redefinida", "Reinicie o PC para concluir.");
            }
            catch (Exception ex) { Ui.Error("Não foi possível redefinir a rede", ex.Message); }
            finally { _busy = false; }
        }
    }
}
