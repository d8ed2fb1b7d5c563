/*
 * Checks Windows protections and shows the result as a summary ring followed by one card per
 * check, with the worst state first. Scan is the only path that fills the page; it runs on first
 * show and from the header button, and _busy drops calls that arrive while one is running. Each
 * card gets its colour and glyph from the static maps, and gets a button that opens the check's
 * OpenTarget through LicensePage.OpenUrl. SecuritySummary keeps the latest list and animates its
 * ring from zero each time Set is called; while the list is null it shows a "checking" message
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI.Pages
{
    public class SecurityPage : Page
    {
        /// <summary>
        /// Set before the work starts and cleared in finally, so a failed scan does not lock the
        /// page.
        /// </summary>
        private bool _busy;
        private readonly SecuritySummary _summary = new SecuritySummary();

        public SecurityPage() : base("Segurança do PC", "Confere se as proteções do Windows estão ligadas. O Cylelix só olha: para corrigir, ele abre a tela certa do Windows.")
        {
            Header.AddButton("Verificar de novo", "refresh", ButtonKind.Primary, () => Scan());
            Body.Add(_summary);
        }

        protected override void FirstShow() { Scan(); }

        private async System.Threading.Tasks.Task Scan()
        {
            if (_busy) return;
            _busy = true;
            try
            {
                // Setting null switches the summary to its "checking" text while the checks run.
                _summary.Set(null);
                var list = await Ui.Work("Conferindo as proteções do Windows...", () => PcSecurity.RunAll());

                // Layout is suspended while the body is rebuilt, so adding many cards does not lay
                // out once per card; PerformLayout afterwards places them all.
                Body.SuspendLayout();
                Body.Clear(_summary);
                Body.Add(_summary);
                _summary.Set(list);

                // Sort key: Bad 0, Warn 1, Unknown 2, anything else 3. LINQ OrderBy is stable, so
                // checks with the same state keep the order RunAll returned.
                foreach (var c in list.OrderBy(x => x.State == SecState.Bad ? 0 : x.State == SecState.Warn ? 1 : x.State == SecState.Unknown ? 2 : 3))
                {
                    var col = Color(c.State);
                    // Badge text follows the state: Ok Protegido, Warn Atenção, Bad Desprotegido,
                    // anything else Sem informação.
                    var card = new ActionCard(c.Title, c.Detail, GlyphFor(c.Id))
                    {
                        GlyphColor = col,
                        BadgeText = c.State == SecState.Ok ? "Protegido" : c.State == SecState.Warn ? "Atenção" : c.State == SecState.Bad ? "Desprotegido" : "Sem informação",
                        BadgeColor = col,
                        Note = c.Fix,
                    };
                    if (!string.IsNullOrEmpty(c.OpenTarget))
                    {
                        // Copied into a local so each button's closure keeps its own target
                        // string.
                        string target = c.OpenTarget;
                        // Checks already in order get a secondary button; all others get a primary
                        // one.
                        card.AddButton(c.OpenLabel, "search", c.State == SecState.Ok ? ButtonKind.Secondary : ButtonKind.Primary, () => LicensePage.OpenUrl(target));
                    }
                    Body.Add(card);
                }
                Body.ResumeLayout();
                Body.PerformLayout();

                int ok = list.Count(x => x.State == SecState.Ok);
                // For example, 7 Ok results out of 8 gives "7 de 8 proteções em ordem.".
                Ui.Status(string.Format("{0} de {1} proteções em ordem.", ok, list.Count), false);
            }
            catch (Exception ex) { Ui.Error("Não foi possível verificar", ex.Message); }
            finally { _busy = false; }
        }

        /// <summary>
        /// Maps a state to its theme colour; Unknown and any unlisted value fall back to Dim.
        /// </summary>
        public static Color Color(SecState s)
        {
            switch (s)
            {
                case SecState.Bad: return Theme.Bad;
                case SecState.Warn: return Theme.Gold;
                case SecState.Ok: return Theme.Good;
                default: return Theme.Dim;
            }
        }

        /// <summary>
        /// Picks an icon by check id; an unknown id gets the shield icon.
        /// </summary>
        private static string GlyphFor(string id)
        {
            switch (id)
            {
                case "av": return "shield";
                case "fw": return "wifi";
                case "wu": return "download";
                case "uac": return "user";
                case "ss": return "warning";
                case "sb": return "power";
                case "tpm": return "chip";
                case "rdp": return "monitor";
                default: return "shield";
            }
        }
    }

    /// <summary>Visão geral da segurança: 7 de 8 proteções, com anel colorido.</summary>
    public class SecuritySummary : NControl, IAutoHeight
    {
        /// <summary>
        /// Null means a scan is running or has not finished yet, and OnPaint shows the waiting text
        /// for it.
        /// </summary>
        private List<SecCheck> _list;
        /// <summary>
        /// Animation progress from 0 to 1, eased before it scales the ring sweep.
        /// </summary>
        private float _t;

        /// <summary>
        /// Resetting _t makes the ring regrow from zero for every new list. Kick then lets StepMore
        /// advance the progress.
        /// </summary>
        public void Set(List<SecCheck> list)
        {
            _list = list;
            _t = 0;
            Kick();
            Invalidate();
        }

        protected override bool StepMore(float dt)
        {
            _t = Anim.Approach(_t, 1f, dt, 3f);
            // Reports whether more steps are needed, which stays true until _t reaches 1.
            return _t < 1f;
        }

        public int HeightFor(int width) { return Theme.S(150); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            Theme.HudFrame(g, new RectangleF(0, 0, Width - 1, Height - 1), Theme.S(16), Theme.Accent, 0, true);
            int pad = Theme.S(24);
            var orb = new RectangleF(pad, Theme.S(22), Theme.S(106), Theme.S(106));
            if (_list == null)
            {
                Theme.Text(g, "Conferindo as proteções do Windows...", Theme.H1, Theme.Dim, new Rectangle(pad, 0, Width, Height), System.Windows.Forms.TextFormatFlags.VerticalCenter);
                return;
            }
            int ok = _list.Count(x => x.State == SecState.Ok);
            int bad = _list.Count(x => x.State == SecState.Bad);
            // At least 1, so the sweep never divides by zero. An empty list gives ok 0, bad 0,
            // total 1, which takes the gold "Quase tudo protegido" branch and shows "0/1".
            int total = Math.Max(1, _list.Count);
            // Red if any check is Bad, green only when every check is Ok, and gold otherwise (Warn
            // or Unknown present).
            Color col = bad > 0 ? Theme.Bad : ok == total ? Theme.Good : Theme.Gold;
            float k = Anim.EaseOutCubic(_t);

            using (var track = new Pen(Theme.Track, Theme.Sf(9))) g.DrawArc(track, orb, 0, 360);
            Theme.Glow(g, new PointF(orb.X + orb.Width / 2, orb.Y + orb.Height / 2), orb.Width * 0.8f, col, 45);
            using (var p = new Pen(col, Theme.Sf(9)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                g.DrawArc(p, orb, -90, Math.Max(1f, 360f * ok / total * k));
            Theme.Text(g, ok + "/" + total, Theme.Big, Theme.Fore, Rectangle.Round(orb), System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter);

            // The text column starts 28 scaled pixels right of the ring and runs to the right
            // padding.
            int tx = (int)orb.Right + Theme.S(28), tw = Width - tx - pad;
            string title = bad > 0 ? "Seu PC tem proteções desligadas" : ok == total ? "Tudo protegido" : "Quase tudo protegido";
            string sub = bad > 0 ? "Veja abaixo o que está desligado. Cada item tem um botão que abre a tela certa do Windows para você ligar."
                : ok == total ? "Antivírus, firewall, atualizações e as outras proteções do Windows estão em ordem."
                : "Alguns itens merecem atenção. Nada grave, mas vale conferir os que estão em amarelo.";
            Theme.Text(g, title, Theme.Title, Theme.Fore, new Rectangle(tx, Theme.S(36), tw, Theme.S(36)), System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.VerticalCenter);
            Theme.Text(g, sub, Theme.Body, Theme.Dim, new Rectangle(tx, Theme.S(76), tw, Theme.S(48)), System.Windows.Forms.TextFormatFlags.WordBreak);
        }
    }
}
