/*
 * Builds a page of tweak rows from one or more TweakCatalog categories and lays them out two per
 * line. Every row is bound through Ui and collected in _rows, so the header's "apply recommended"
 * button and the state load on first show both act on all rows from all categories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI.Pages
{
    public class TweaksPage : Page
    {
        private readonly List<TweakRow> _rows = new List<TweakRow>();

        public TweaksPage(string title, string subtitle, params string[] categories) : base(title, subtitle)
        {
            Header.AddButton("Aplicar recomendados", "check", ButtonKind.Primary, async () => await Ui.ApplyRecommended(_rows));

            foreach (var cat in categories)
            {
                var items = TweakCatalog.ByCategory(cat).ToList();
                if (items.Count == 0) continue;
                // Category headers appear only when the page shows more than one category.
                if (categories.Length > 1) Body.Add(new SectionHeader(cat));
                // duas colunas - o formulário largo fica inteiro útil
                var rows = new List<TweakRow>();
                foreach (var t in items) { var row = new TweakRow(t); Ui.BindTweakRow(row); _rows.Add(row); rows.Add(row); }
                AddInColumns(Body, rows);
            }
        }

        protected override void FirstShow() { Ui.LoadStates(_rows); }

        public static void AddInColumns(VStack body, System.Collections.Generic.IList<Control> rows)
        {
            // Rows are paired in order; an odd count leaves the last row alone. For 5 rows the
            // lines are (0,1), (2,3), then 4.
            for (int i = 0; i < rows.Count; i += 2)
            {
                if (i + 1 < rows.Count) body.Add(new HRow(0, rows[i], rows[i + 1]));
                else body.Add(new HRow(0, rows[i]));
            }
        }

        public static void AddInColumns(VStack body, IEnumerable<TweakRow> rows)
        {
            // Converts the tweak rows to a Control list and reuses the pairing overload.
            AddInColumns(body, rows.Cast<Control>().ToList());
        }
    }
}
