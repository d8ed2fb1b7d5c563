/*
 * Runs a set of PC performance checks off the UI thread, then rebuilds the page as result cards:
 * issues first, one per row, and passing items two per row. GamerCheckPage owns the results and
 * drives CheckSummary. It calls SetBusy while checks run and progress text arrives, then SetResult
 * once the counts are known. CheckSummary raises FixAll, which the page answers by applying each
 * one-click fix in turn and then running the checks again. The _running flag stops a refresh, the
 * first show and a post-fix rerun from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI.Pages
{
    /// <summary>"Por que meu jogo está lento?" — os checks e o que fazer em cada um.</summary>
    public class GamerCheckPage : Page
    {
        /// <summary>
        /// Guards Run against re-entry. It is set before the await and cleared in finally, so a
        /// failed run still allows the next one.
        /// </summary>
        bool _running;
        readonly CheckSummary _summary = new CheckSummary();
        /// <summary>
        /// Holds the controls added by Render, so the next Render can remove and dispose them while
        /// _summary stays in Body.
        /// </summary>
        readonly List<Control> _cards = new List<Control>();
        /// <summary>
        /// Replaced as a whole on each successful Run. Render, FixAll and the fixable count all
        /// read this list.
        /// </summary>
        List<CheckResult> _results = new List<CheckResult>();

        public GamerCheckPage()
            : base("Checkup Gamer", "Acha o que tira FPS sem você saber: monitor em 60 Hz, memória lenta, vídeo errado no notebook, driver velho e mais.")
        {
            // The returned Task is discarded, but Run reports exceptions from the checks itself
            // through Ui.Error.
            Header.AddButton("Verificar de novo", "refresh", ButtonKind.Secondary, () => Run());
            _summary.FixAll += () => FixAll();
            Body.Add(_summary);
        }

        protected override void FirstShow() => Run();

        async Task Run()
        {
            if (_running) return;
            _running = true;
            _summary.SetBusy("Verificando o seu PC...");
            try
            {
                // RunAll runs on a thread-pool thread. Its progress callback posts each message
                // back through Ui.Post because SetBusy touches a control.
                _results = await Task.Run(() => GamerCheck.RunAll(s => Ui.Post(() => _summary.SetBusy(s))));
                Render();
                // Bad and Warn count as issues; Info and Ok do not, matching how Render splits the
                // cards.
                int issues = _results.Count(r => r.Status == CheckStatus.Bad || r.Status == CheckStatus.Warn);
                Ui.Status(issues == 0 ? "Checkup concluído: tudo em ordem." : $"Checkup concluído: {issues} ponto(s) para melhorar.", false);
            }
            catch (Exception ex) { Ui.Error("Checkup", ex.Message); }
            finally { _running = false; }
        }

        void Render()
        {
            Body.SuspendLayout();
            // Disposes the previous cards before rebuilding; without this, each rerun would stack
            // new cards below the old ones.
            foreach (var c in _cards) { Body.Controls.Remove(c); c.Dispose(); }
            _cards.Clear();

            int ok = _results.Count(r => r.Status == CheckStatus.Ok || r.Status == CheckStatus.Info);
            // A check counts only if it is an issue, has a Fix delegate and passes AutoFix, so
            // this equals the length of the list FixAll acts on.
            int fixable = _results.Count(r => r.Fix != null && AutoFix(r) &&
                (r.Status == CheckStatus.Bad || r.Status == CheckStatus.Warn));
            _summary.SetResult(ok, _results.Count, fixable);

            // Primeiro o que está errado, com ação; depois o que está em ordem.
            var sorted = _results.OrderBy(r => r.Status == CheckStatus.Bad ? 0 : r.Status == CheckStatus.Warn ? 1 : r.Status == CheckStatus.Info ? 2 : 3).ToList();

            var bad = sorted.Where(r => r.Status == CheckStatus.Bad || r.Status == CheckStatus.Warn).ToList();
            // Everything that is not Bad or Warn, still in sorted order, so Info cards come before
            // Ok cards.
            var okay = sorted.Except(bad).ToList();

            if (bad.Count > 0) AddCard(new SectionHeader("Para melhorar"));
            foreach (var r in bad) AddCard(Card(r));

            if (okay.Count > 0) AddCard(new SectionHeader("Em ordem"));
            var cards = okay.Select(Card).ToList();
            // Pairs passing cards into rows. With five cards, the rows hold cards 0–1, 2–3, and 4
            // plus a blank panel, so the lone card keeps half width.
            for (int i = 0; i < cards.Count; i += 2)
            {
                var pair = cards.Skip(i).Take(2).Cast<Control>().ToList();
                if (pair.Count == 1) pair.Add(new Panel { BackColor = Theme.Bg });
                AddCard(new HRow(0, pair.ToArray()));
            }
            // Layout is suspended during the rebuild so Body lays out once; PerformLayout forces
            // that pass immediately.
            Body.ResumeLayout();
            Body.PerformLayout();
        }

        void AddCard(Control c) { _cards.Add(c); Body.Add(c); }

        /// <summary>
        /// Only checks with these two ids join the one-click batch. Other checks with a Fix still
        /// get their own button on the card.
        /// </summary>
        static bool AutoFix(CheckResult r) => r.Id == "hz" || r.Id == "gpu";

        static Color StatusColor(CheckStatus s) => s == CheckStatus.Bad ? Theme.Bad : s == CheckStatus.Warn ? Theme.Warn : s == CheckStatus.Info ? Theme.Accent2 : Theme.Good;
        static string StatusText(CheckStatus s) => s == CheckStatus.Bad ? "Problema" : s == CheckStatus.Warn ? "Atenção" : s == CheckStatus.Info ? "Dica" : "Tudo certo";

        /// <summary>
        /// Builds a card colored by status. The fix button appears only for an issue with a Fix.
        /// The link button is primary only when it is the sole action for an issue. The help button
        /// opens a dialog titled HelpTitle, or the card title if there is none.
        /// </summary>
        ActionCard Card(CheckResult r)
        {
            var c = new ActionCard(r.Title, r.Summary, r.Glyph)
            {
                Note = r.Detail,
                BadgeText = StatusText(r.Status),
                BadgeColor = StatusColor(r.Status),
                GlyphColor = StatusColor(r.Status),
                Glow = StatusColor(r.Status),
            };
            bool issue = r.Status == CheckStatus.Bad || r.Status == CheckStatus.Warn;

            if (r.Fix != null && issue)
                c.AddButton(r.FixText, "check", ButtonKind.Primary, () => DoFix(r));
            if (r.LinkText != null)
                c.AddButton(r.LinkText, "download", issue && r.Fix == null ? ButtonKind.Primary : ButtonKind.Secondary,
                    () => LicensePage.OpenUrl(r.Url));
            if (r.Help != null)
                c.AddButton(r.HelpTitle ?? "Como fazer", "info", ButtonKind.Ghost,
                    () => Ui.Info(r.HelpTitle ?? r.Title, r.Help));

            return c;
        }

        async Task DoFix(CheckResult r, bool quiet = false)
        {
            try
            {
                string result = await Ui.Work($"Corrigindo: {r.Title}...", () => r.Fix());
                if (result == "@disco")
                { Ui.Main?.Navigate("Analisador de disco"); return; }
                if (result == "@reiniciar")
                {
                    if (Ui.Confirm("Reiniciar agora", "Salve o que estiver aberto. O PC reinicia em 10 segundos.", "Reiniciar", false))
                        Shell.Run(Shell.Exe("shutdown.exe"), "/r /t 10 /c \"IxsaLio: reiniciando para concluir as atualizações\"");
                    return;
                }
                if (!quiet) Ui.Info("Pronto", result);
            }
            catch (Exception ex) { Ui.Error("Não foi possível corrigir", ex.Message); }
            if (!quiet) await Run();
        }

        async Task FixAll()
        {
            // Uses the same filter as the fixable count in Render, so the list the user confirms
            // matches the number on the summary button.
            var todo = _results.Where(r => r.Fix != null && AutoFix(r) &&
                (r.Status == CheckStatus.Bad || r.Status == CheckStatus.Warn)).ToList();
            if (todo.Count == 0) return;
            if (!Ui.Confirm("Corrigir automaticamente",
                "O Cylelix vai corrigir:\n\n• " + string.Join("\n• ", todo.Select(r => r.Title)) +
                "\n\nO resto (BIOS, driver, pentes de memória) precisa de você; cada cartão explica como.",
                "Corrigir", false)) return;
            // Each fix is awaited before the next; a failing fix shows an error but does not stop
            // the rest.
            foreach (var r in todo) await DoFix(r, quiet: true);
            await Run();
        }
    }

    /// <summary>A nota do PC.</summary>
    public class CheckSummary : Card, IAutoHeight, IAmbient
    {
        /// <summary>
        /// Counts from the last SetResult. The difference _total - _ok is the issue count used for
        /// the title and the ring color.
        /// </summary>
        int _ok, _total, _fixable;
        /// <summary>
        /// Fraction of the ring drawn, eased from 0 toward _ok/_total after each result.
        /// </summary>
        float _ring;
        public event Action FixAll;

        readonly NButton _fix = new NButton("Corrigir automaticamente", "bolt", ButtonKind.Primary);
        /// <summary>
        /// A non-null value means busy: the spinner and this text replace the score. SetResult
        /// clears it.
        /// </summary>
        string _busy = "Verificando...";

        public CheckSummary()
        {
            HoverGlow = false;
            _fix.Visible = false;
            _fix.Click += (s, e) => FixAll?.Invoke();
            Controls.Add(_fix);
        }

        public int HeightFor(int width) => Theme.S(140);

        public void SetBusy(string text)
        {
            _busy = text; _fix.Visible = false;
            Anim.Request(this); Invalidate();
        }

        public void SetResult(int ok, int total, int fixable)
        {
            // Resetting _ring to 0 makes the ring sweep up from empty on every new result.
            _busy = null; _ok = ok; _total = total; _fixable = fixable; _ring = 0f;
            _fix.Visible = fixable > 0;
            _fix.Text = fixable == 1 ? "Corrigir 1 item agora" : $"Corrigir {fixable} itens agora";
            PerformLayout();
            Anim.Request(this); Invalidate();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            if (_fix != null)
            {
                _fix.Width = _fix.PreferredWidth;
                // Right-aligned 26 scaled units from the edge, with its top 19 scaled units above
                // the vertical middle.
                _fix.Location = new Point(Width - Theme.S(26) - _fix.Width, Height / 2 - Theme.S(19));
            }
            base.OnLayout(e);
        }

        /// <summary>
        /// Returns whether to keep animating. While busy, that holds as long as the card is on
        /// screen. Otherwise it holds until the ring is within 0.001 of its target. For example,
        /// with 7 of 10 ok, the ring eases toward 0.7.
        /// </summary>
        public override bool Step(float dt)
        {
            base.Step(dt);
            if (_busy != null)
            {
                _spin = (_spin + dt * 300f) % 360f;   // volta de 360° em ~1,2 s
                return Anim.OnScreen(this);
            }
            // A zero total gives an empty target instead of dividing by zero.
            float target = _total == 0 ? 0 : _ok / (float)_total;
            _ring = Anim.Approach(_ring, target, dt, 4f);
            return Math.Abs(_ring - target) > 0.001f;
        }

        float _spin;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            Theme.Smooth(g);

            var center = new PointF(Theme.S(86), Height / 2f);
            float r = Theme.S(44);
            var box = new RectangleF(center.X - r, center.Y - r, r * 2, r * 2);
            bool allOk = _busy == null && _ok == _total;
            // Uses the accent color while busy, good when everything is ok, bad at three or more
            // issues, and warn for one or two. For example, 8 of 10 ok means 2 issues, so warn.
            Color tone = _busy != null ? Theme.Accent2 : (allOk ? Theme.Good : (_total - _ok >= 3 ? Theme.Bad : Theme.Warn));
            Theme.Glow(g, center, r * 1.5f, tone, 60);

            using (var p = new Pen(Theme.Track, Theme.Sf(9))) g.DrawEllipse(p, box);
            using (var p = new Pen(tone, Theme.Sf(9)) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
            {
                // While busy, draws a quarter arc rotated by _spin. Otherwise it draws clockwise
                // from the top through 360·_ring degrees, skipping a nearly empty ring.
                if (_busy != null) g.DrawArc(p, box, _spin, 90f);
                else if (_ring > 0.005f) g.DrawArc(p, box, -90f, 360f * _ring);
            }
            if (_busy == null)
            {
                // Número e rótulo agrupados no meio do anel.
                Theme.Text(g, $"{_ok}/{_total}", Theme.Big, Theme.Fore, Rectangle.Round(
                    new RectangleF(box.X, box.Y - Theme.S(9), box.Width, box.Height)),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                Theme.Text(g, "em ordem", Theme.Tiny, Theme.Dim, Rectangle.Round(
                    new RectangleF(box.X, box.Y + box.Height / 2f + Theme.S(10), box.Width, Theme.S(14))),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            else Icons.Draw(g, "search", RectangleF.Inflate(box, -Theme.S(26), -Theme.S(26)), Theme.Accent2, 1f);

            // The text column starts 160 scaled units in and ends 20 before the fix button when it
            // is visible, or before the right edge otherwise.
            int x = Theme.S(160), w = (_fix.Visible ? _fix.Left : Width) - x - Theme.S(20);
            string title, detail;
            if (_busy != null)
            {
                title = "Verificando o seu PC";
                detail = _busy;
            }
            else if (allOk)
            {
                title = "Seu PC está pronto para jogar";
                detail = "Nenhum problema encontrado no monitor, na memória, no vídeo, no driver ou no disco.";
            }
            else
            {
                int issues = _total - _ok;
                title = issues == 1 ? "1 ponto pode render mais FPS" : $"{issues} pontos podem render mais FPS";
                // Shown only when some check is not ok. It differs depending on whether any of
                // them can be fixed with one click.
                detail = _fixable > 0
                    ? $"{_fixable} dá para corrigir agora com 1 clique. Os outros têm o passo a passo no cartão."
                    : "Cada cartão abaixo explica o que fazer, passo a passo.";
            }
            Theme.Text(g, "CHECKUP GAMER", Theme.Tiny, tone, new Rectangle(x, Theme.S(34), w, Theme.S(16)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, title, Theme.Title, Theme.Fore, new Rectangle(x, Theme.S(50), w, Theme.S(36)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, detail, Theme.Body, Theme.Dim, new Rectangle(x, Theme.S(86), w, Theme.S(40)), TextFormatFlags.WordBreak);
        }
    }
}
