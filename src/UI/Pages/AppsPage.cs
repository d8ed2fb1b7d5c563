/*
 * Lists removable preinstalled apps found by AppxManager.Scan as check rows and removes the
 * checked ones one at a time. Scan runs on first show and from the refresh button. Remove reads
 * each row's BloatApp back from Item. A shared _working flag makes Scan and Remove return early
 * while either one is running. Removal output goes to the log box kept below the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cylelix.Core;

namespace Cylelix.UI.Pages
{
    public class AppsPage : Page
    {
        private readonly LogBox _log = new LogBox { BoxHeight = Theme.S(150) };
        private readonly NButton _remove;
        private readonly List<CheckRow> _rows = new List<CheckRow>();
        private bool _working;

        public AppsPage() : base("Apps inúteis",
            "Remove apps que vêm instalados com o Windows e você não usa. Todos podem ser reinstalados pela Microsoft Store.")
        {
            Header.AddButton("Procurar de novo", "refresh", ButtonKind.Secondary, () => Scan());
            _remove = Header.AddButton("Remover selecionados", "trash", ButtonKind.Primary, () => Remove());
        }

        /// <summary>
        /// Started without awaiting, so the page shows before the scan finishes.
        /// </summary>
        protected override void FirstShow() { _ = Scan(); }

        private async Task Scan()
        {
            if (_working) return;
            _working = true;
            try
            {
                var apps = await Ui.Work("Procurando apps instalados...", () => AppxManager.Scan());
                Body.SuspendLayout();
                Body.Clear(_log);
                // _rows is emptied along with the body so that Remove never sees rows from an
                // earlier scan. _log is added back at the end so it stays below the new list.
                _rows.Clear();
                Body.Add(new SectionHeader(apps.Count + " apps removíveis encontrados",
                    "Os marcados são sugestões seguras. Revise antes de remover."));
                foreach (var a in apps)
                {
                    // Falls back to the package name when there is no note. Item carries the
                    // BloatApp that Remove reads back.
                    var r = new CheckRow(a.Name, a.Note ?? a.Package, a.Suggested) { Item = a };
                    r.SetRight("Instalado", Theme.Dim);
                    _rows.Add(r);
                    Body.Add(r);
                }
                Body.Add(_log);
                Body.ResumeLayout();
                Body.PerformLayout();
            }
            finally { _working = false; }
        }

        private async Task Remove()
        {
            if (_working) return;
            // Only rows that are checked and whose app reports Installed are taken. A row already
            // marked Removido is disabled and unchecked below, so it is not picked again.
            var sel = _rows.Where(r => r.Checked && ((BloatApp)r.Item).Installed).ToList();
            if (sel.Count == 0) { Ui.Info("Nada selecionado", "Marque os apps que deseja remover."); return; }
            if (!Ui.Confirm("Remover apps", "Remover " + sel.Count + " apps?\n\n• " +
                               string.Join("\n• ", sel.Select(r => r.Title)) + "\n\nVocê pode reinstalar qualquer um pela Microsoft Store.", "Remover"))
                return;

            _working = true;
            _remove.Enabled = false;
            int ok = 0;
            try
            {
                // Apps are removed one after another, and each row shows its own progress and
                // result. A failure marks that row Falhou and the loop goes on.
                foreach (var r in sel)
                {
                    var app = (BloatApp)r.Item;
                    r.SetRight("removendo...", Theme.Accent2);
                    bool done = await Ui.Work("Removendo: " + app.Name, () => AppxManager.Remove(app, _log.Append));
                    if (done) { ok++; r.SetRight("Removido", Theme.Good); r.Enabled = false; r.Checked = false; }
                    else r.SetRight("Falhou", Theme.Bad);
                }
            }
            finally { _working = false; _remove.Enabled = true; }

            // Counts successes against the selection. For example, three selected with one failure
            // gives "2 de 3 apps removidos".
            Ui.Status(string.Format("{0} de {1} apps removidos.", ok, sel.Count));
        }
    }
}
