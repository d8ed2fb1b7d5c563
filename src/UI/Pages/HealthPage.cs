/*
 * Reports disk health, battery wear and the heaviest running programs as a vertical stack of rows.
 * `Load` runs on first show and on "Atualizar". It clears the body, shows a placeholder header,
 * then awaits the disk, battery and process checks one after another through `Ui.Work`. After that
 * it rebuilds the body with one section for each result, suspending layout during the rebuild and
 * laying out once at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Cylelix.Core;

namespace Cylelix.UI.Pages
{
    /// <summary>
    /// Saúde do PC: estado dos discos (o sinal que quase ninguém vê antes da perda),
    /// degradação da bateria e programas que mais consomem agora.
    /// </summary>
    public class HealthPage : Page
    {
        public HealthPage() : base("Saúde do PC", "Estado dos discos, da bateria e dos programas que mais pesam agora.") {
            // The returned `Task` is discarded, so each click starts a new `Load`.
            Header.AddButton("Atualizar", "refresh", ButtonKind.Secondary, () => _ = Load());
            Header.AddButton("Gerenciador de Tarefas", "chart", ButtonKind.Secondary, () => {
                // If Task Manager fails to start, the failure is ignored.
                try { Process.Start("taskmgr.exe"); } catch { }
            });
        }

        protected override void FirstShow() {
            _ = Load();
        }

        async Task Load() {
            // The placeholder is laid out before the first await, so it is visible while the
            // checks run.
            Body.SuspendLayout();
            Body.Clear();
            Body.Add(new SectionHeader("Analisando...", "Lendo discos, bateria e processos. Leva alguns segundos."));
            Body.ResumeLayout();
            Body.PerformLayout();

            // A failed disk read becomes an empty list, which produces the "Não foi possível ler
            // os discos" row below. The battery and process checks are not wrapped this way.
            var disks = await Ui.Work("Verificando discos...", () => { try { return Health.Disks(); } catch { return new List<DiskHealth>(); } });
            var battery = await Ui.Work("Verificando bateria...", () => Health.Battery());
            var heavy = await Ui.Work("Medindo programas pesados...", () => Health.HeavyProcesses(8));

            Body.SuspendLayout();
            Body.Clear();

            Body.Add(new SectionHeader("Discos", "Status informado pelo próprio Windows. \"Atenção\" ou \"Com defeito\" = faça backup dos seus arquivos o quanto antes."));
            if (disks.Count == 0)
                Body.Add(new ListRow("disk", "Não foi possível ler os discos", "O Windows não forneceu as informações de saúde.", "—"));
            foreach (var d in disks) {
                // Each status string maps to a colour; any other value falls back to the dim
                // colour.
                var c = d.Status == "Saudável" ? Theme.Good : d.Status == "Atenção" ? Theme.Warn : d.Status == "Com defeito" ? Theme.Bad : Theme.Dim;
                var info = new List<string> { d.Type, Format.Bytes(d.Size) };
                if (d.Temperature != null) info.Add(d.Temperature + " °C");
                // Wear is only listed for SSDs, even when another disk type reports it.
                if (d.Wear != null && d.Type == "SSD") info.Add("desgaste " + d.Wear + "%");
                Body.Add(new ListRow("disk", d.Name, string.Join(" · ", info), d.Status, null, null) { Color = c, RightColor = c });
            }

            Body.Add(new SectionHeader("Bateria", null));
            // A null battery result means no battery row and shows the desktop message.
            if (battery == null) {
                Body.Add(new ListRow("power", "Este PC não tem bateria", "Computador de mesa ou bateria não reconhecida pelo Windows.", "—"));
            } else {
                int pct = battery.Percent;
                // 80 and up is good, 60 to 79 is a warning, and anything lower is bad; for
                // example, 72 shows as a warning.
                var c = pct >= 80 ? Theme.Good : pct >= 60 ? Theme.Warn : Theme.Bad;
                // `Full` and `Design` are divided by 1000 and shown as Wh, so 45000 prints 45.0
                // Wh. Cycles appear only when positive.
                var sub = string.Format("Capacidade atual {0:0.0} Wh de {1:0.0} Wh de fábrica", battery.Full / 1000.0, battery.Design / 1000.0)
                          + (battery.Cycles > 0 ? string.Format(" · {0} ciclos", battery.Cycles) : "");
                var row = new ListRow("power", "Saúde da bateria", sub, pct + "%", "Relatório completo", () => {
                    try { Health.OpenBatteryReport(); } catch { }
                });
                // The bar is the percentage as a fraction, so 85 gives 0.85.
                row.Color = c; row.RightColor = c; row.Bar = pct / 100f;
                Body.Add(row);
            }

            Body.Add(new SectionHeader("Programas pesados agora", "Somando todas as janelas/processos de cada programa. Para fechar algum, use o Gerenciador de Tarefas."));
            // The floor of 1 keeps the ratio below from dividing by zero, and the program using
            // the most memory fills its bar.
            long maxMem = Math.Max(1, heavy.Count > 0 ? heavy.Max(h => h.RamMb) : 1);
            foreach (var h in heavy) {
                // Over 1500 MB or over 25% CPU switches the row to the warning colour.
                var c = h.RamMb > 1500 || h.Cpu > 25 ? Theme.Warn : Theme.Accent;
                Body.Add(new ListRow("cpu", h.Name, string.Format("CPU {0:0}% agora", h.Cpu),
                    h.RamMb >= 1024 ? string.Format("{0:0.0} GB", h.RamMb / 1024.0) : h.RamMb + " MB", null, null) {
                    Color = c, Bar = (float)h.RamMb / maxMem
                });
            }

            // Layout resumes only after every row is added, so the page is laid out once.
            Body.ResumeLayout();
            Body.PerformLayout();
            Ui.Status("Saúde do PC atualizada.");
        }
    }
}
