/*
 * Shows a GPU comparison and a ranking that track the same pair. Whenever the comparison's pair
 * changes, the ranking copies A and B and the body lays out again. On first show, the page detects
 * the installed GPU off the UI thread and, if GpuData matches it, pairs it with a stronger card.
 */
using System;
using System.Linq;
using Cylelix.Core;

namespace Cylelix.UI.Pages
{
    public class GpuPage : Page
    {
        readonly GpuCompare _cmp = new GpuCompare();
        readonly GpuRanking _rank = new GpuRanking();

        public GpuPage() : base("Comparar placas de vídeo", "Veja quanto uma placa é mais rápida que a outra em jogos. Funciona sem internet.")
        {
            Body.Add(_cmp);
            Body.Add(_rank);
            _cmp.Changed += () =>
            {
                _rank.A = _cmp.A; _rank.B = _cmp.B;
                _rank.Invalidate(); Body.PerformLayout();
            };
            // começa mostrando placas reais: RTX 4060 x 4070 Super
            _cmp.SetPair(GpuData.All.First(g => g.Name == "GeForce RTX 4060"),
                         GpuData.All.First(g => g.Name == "GeForce RTX 4070 Super"));
        }

        protected override async void FirstShow()
        {
            // Descobre a placa e já coloca em comparação com uma mais forte
            string names = await System.Threading.Tasks.Task.Run(SysInfo.GpuNames);
            var mine = GpuData.Match(names);
            await System.Threading.Tasks.Task.Yield();
            if (mine != null)
            {
                // Picks the last entry scoring at least 1.4 times the detected card: same brand
                // first, then any brand, then the first entry. A score of 100 needs 140 or more.
                var upgrade = GpuData.All.LastOrDefault(g => g.Brand == mine.Brand && g.Score >= mine.Score * 1.4)
                           ?? GpuData.All.LastOrDefault(g => g.Score >= mine.Score * 1.4)
                           ?? GpuData.All.First();
                _cmp.SetPair(mine, upgrade, aIsMine: true);
            }
        }
    }
}
