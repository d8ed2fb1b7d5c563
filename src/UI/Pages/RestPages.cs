/*
 * Lays out four pages and two custom-drawn controls. The programs page loads the installed-program
 * list off the UI thread, builds one row per program and filters the rows in place as the user
 * types. Each uninstall goes through a confirm dialog. Afterwards it checks again whether the
 * program is still installed before marking its row. The help page stacks action cards above
 * expandable question rows, and the license page pairs an animated card drawing with a details
 * table. The mouse page shows pinned tweaks ahead of the rest of its category. FaqRow and
 * LicenseVisual animate through a StepMore override that returns true while the animated value has
 * not reached its target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI.Pages {
    // ==================== PROGRAMAS ====================

    public class ProgramsPage : Page {
        /// <summary>
        /// Native message call used only to send the search box its hint text once the box has a
        /// window handle.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        readonly TextBox _search = new TextBox();
        readonly Card _searchCard = new Card { HoverGlow = false };
        /// <summary>
        /// Pairs each program with its row so that Filter can test the program's name and publisher
        /// and then toggle that row's visibility. Load rebuilds this list.
        /// </summary>
        readonly List<Tuple<InstalledProgram, ListRow>> _rows = new List<Tuple<InstalledProgram, ListRow>>();
        readonly SectionHeader _count = new SectionHeader("Programas instalados");

        public ProgramsPage()
            : base("Programas instalados", "Veja o que está ocupando espaço e desinstale o que você não usa, com o desinstalador oficial de cada programa.") {
            Header.AddButton("Atualizar", "refresh", ButtonKind.Secondary, delegate { Load(); });

            // The search box is borderless and sits inside a card, leaving room on the left for
            // the painted search icon.
            _searchCard.Height = Theme.S(56);
            _search.BorderStyle = BorderStyle.None;
            _search.BackColor = Theme.Card2;
            _search.ForeColor = Theme.Fore;
            _search.Font = new Font("Segoe UI", 11F);
            _search.TextChanged += delegate { Filter(); };
            _searchCard.Controls.Add(_search);
            // The left offset of 52 clears the icon, which is drawn from x 20 to 40. The width of
            // card minus 70 keeps the box inside the card's right edge. Bounds are recomputed on
            // every resize because the card width follows the page.
            _searchCard.Resize += delegate { _search.SetBounds(Theme.S(52), Theme.S(16), _searchCard.Width - Theme.S(70), Theme.S(26)); };
            _searchCard.Paint += delegate (object s, PaintEventArgs e) {
                Icons.Draw(e.Graphics, "search", new RectangleF(Theme.S(20), Theme.S(18), Theme.S(20), Theme.S(20)), Theme.Dim, 1F);
            };
            // The message needs a real handle, so it is sent from HandleCreated and not from the
            // constructor. Any failure is swallowed, and the box then simply has no hint.
            _search.HandleCreated += delegate {
                try { SendMessage(_search.Handle, 0x1501, new IntPtr(1), "Buscar programa..."); } catch { }
            };
        }

        /// <summary>
        /// Programs are first read when the page is first shown, not at construction. The header's
        /// refresh button calls the same Load again.
        /// </summary>
        protected override void FirstShow() { Load(); }

        /// <summary>
        /// Reads the list through Ui.Work and then rebuilds the body inside a suspended layout. The
        /// body is cleared except for the search card and counter, which are re-added first so they
        /// stay at the top. The old row pairs are discarded before new ones are created.
        /// </summary>
        async Task Load() {
            var progs = await Ui.Work("Lendo programas instalados...", delegate { return Health.InstalledPrograms(); });
            Body.SuspendLayout();
            Body.Clear(_searchCard, _count);
            _rows.Clear();
            Body.Add(_searchCard);
            Body.Add(_count);
            foreach (var p in progs) {
                // The subtitle joins publisher, version and install date with " · ", and any part
                // that is null or empty is dropped. For example, a program with no publisher and
                // version 2.1 gets "v2.1" plus the date text, if there is one.
                string pub = string.Join(" · ", new[] { p.Publisher, string.IsNullOrEmpty(p.Version) ? null : "v" + p.Version, FormatDate(p.InstallDate) }.Where(delegate (string x) { return !string.IsNullOrEmpty(x); }));
                ListRow row = null;
                // row is declared before it is assigned so the uninstall callback can capture it.
                // The callback only runs on click, after the assignment. A size of 0 or less shows
                // "—". Otherwise kilobytes are converted to bytes, so 2048 KB becomes 2,097,152
                // bytes before formatting.
                row = new ListRow("grid", p.Name, pub, p.SizeKb > 0 ? Format.Bytes(p.SizeKb * 1024) : "—", "Desinstalar", delegate { Uninstall(p, row); });
                _rows.Add(Tuple.Create(p, row));
                Body.Add(row);
            }
            Body.ResumeLayout();
            // Filtering runs again after a reload so the current search text still applies to the
            // new rows.
            Filter();
            // The total covers every program, including those the filter hides, so the header
            // count does not change while the user types.
            long total = progs.Sum(delegate (InstalledProgram p) { return p.SizeKb; }) * 1024;
            _count.Text = string.Format("{0} programas · {1} no total", progs.Count, Format.Bytes(total));
            _count.Invalidate();
        }

        /// <summary>
        /// Expects exactly eight characters laid out as year, month and day. Anything else,
        /// including null, yields null, so Load leaves the date out. The digits are not checked.
        /// The characters are reordered into day/month/year, for example "20240305" becomes
        /// "instalado em 05/03/2024".
        /// </summary>
        static string FormatDate(string yyyymmdd) {
            if (string.IsNullOrEmpty(yyyymmdd) || yyyymmdd.Length != 8) return null;
            return "instalado em " + yyyymmdd.Substring(6, 2) + "/" + yyyymmdd.Substring(4, 2) + "/" + yyyymmdd.Substring(0, 4);
        }

        /// <summary>
        /// An empty or whitespace-only query shows every row. Otherwise a row stays visible when
        /// the query appears, ignoring case, in the program name or in the publisher. A null
        /// publisher is treated as empty.
        /// </summary>
        void Filter() {
            string q = _search.Text.Trim();
            Body.SuspendLayout();
            foreach (var t in _rows) {
                t.Item2.Visible = q.Length == 0 ||
                    t.Item1.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (t.Item1.Publisher ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            Body.ResumeLayout();
            // Layout is forced after resuming so visible rows close the gaps left by the rows just
            // hidden.
            Body.PerformLayout();
        }

        /// <summary>
        /// The official uninstaller runs through Ui.Work. StillInstalled is then checked on a pool
        /// thread, because the user may have cancelled the uninstaller or it may need a restart.
        /// Only a confirmed removal changes the row.
        /// </summary>
        async Task Uninstall(InstalledProgram p, ListRow row) {
            if (!Ui.Confirm("Desinstalar " + p.Name, "Vai abrir o desinstalador oficial do programa. Siga as instruções dele.\n\nContinuar?", "Desinstalar", true)) return;
            // The button is disabled for the whole run so the same uninstaller cannot be started
            // twice from this row.
            row.Button.Enabled = false;
            try {
                await Ui.Work("Desinstalando " + p.Name + " (siga a janela do programa)...", delegate { Health.Uninstall(p); });
                bool still = await Task.Run(delegate { return Health.StillInstalled(p); });
                if (still) {
                    Ui.Status(p.Name + " ainda está instalado (a desinstalação foi cancelada ou precisa reiniciar).", false);
                } else {
                    // A removed program keeps its row but shows "removido" in the success colour.
                    // Its button is hidden so it cannot be clicked again.
                    row.RightText = "removido"; row.RightColor = Theme.Good; row.Button.Visible = false;
                    Ui.Status(p.Name + " removido.", false);
                }
                row.Invalidate();
            } catch (Exception ex) { Ui.Error("Não foi possível desinstalar", ex.Message); }
            finally { if (row.Button.Visible) row.Button.Enabled = true; }
        }
    }

    // ==================== AJUDA ====================

    public class HelpPage : Page {
        /// <summary>
        /// Question and answer pairs. HelpPage turns each one into a FaqRow in array order, so
        /// their order here is the order on screen.
        /// </summary>
        internal static readonly Tuple<string, string>[] Faq = new Tuple<string, string>[] {
            Tuple.Create("As otimizações são seguras? Posso voltar atrás?",
                "Sim. Tudo o que o Cylelix muda fica guardado com o valor original. Para desfazer um ajuste, é só desligar a chave dele. Para desfazer tudo de uma vez, vá em \"Reparo e segurança\" e clique em \"Desfazer tudo\". Antes de otimizar pela primeira vez, crie um ponto de restauração nessa mesma tela."),
            Tuple.Create("O Windows disse que o app é vírus. E agora?",
                "O app é novo e o Windows desconfia de programas que ainda não conhece. Se aparecer \"O Windows protegeu o computador\", clique em Mais informações › Executar assim mesmo. Se o antivírus bloquear, abra Segurança do Windows › Proteção contra vírus e ameaças › Histórico de proteção, clique no item do Cylelix e escolha Permitir no dispositivo. Faça isso só com o arquivo baixado do site oficial da Cylelix; na dúvida, chame o suporte."),
            Tuple.Create("Por onde eu começo?",
                "1) Em \"Reparo e segurança\", crie um ponto de restauração. 2) No \"Painel\", clique em \"Otimizar agora\". 3) Rode o \"Checkup Gamer\" para achar o que tira FPS. 4) Antes de jogar, confira o \"Modo Jogo\". Se quiser, use o tour de boas-vindas aqui embaixo."),
            Tuple.Create("O Modo Jogo pode me dar ban em jogo com anti-cheat?",
                "O Modo Jogo foi feito para ser seguro com anti-cheat: ele não abre, não lê, não altera e não injeta nada no jogo, e não encosta em Vanguard, EasyAntiCheat, BattlEye ou FACEIT. Ele só deixa o resto do PC mais leve: energia no máximo, RAM liberada e programas de fundo com prioridade menor. Mesmo assim, as regras e a decisão final de cada jogo são sempre do fabricante dele."),
            Tuple.Create("O Cylelix coleta meus dados ou espiona o meu PC?",
                "Não. O app funciona no seu PC: não grava a tela, não registra o que você digita, não lê seus arquivos, fotos, senhas ou histórico, e não tem propaganda nem estatísticas de uso. Ele só usa a internet para a licença, a conta e as atualizações. Na tela Minha conta dá para apagar os dados que ele guarda neste PC. Tudo está explicado na Política de Privacidade."),
            Tuple.Create("O Cylelix pode estragar o meu PC?",
                "O app só muda configurações do Windows que podem ser desfeitas, e guarda o valor original de cada uma. Antes de otimizar, crie um ponto de restauração em \"Reparo e segurança\" e mantenha backup dos seus arquivos importantes, como em qualquer programa. Se algo ficar estranho, desligue o ajuste, use \"Desfazer tudo\" ou chame o suporte."),
            Tuple.Create("Posso pedir reembolso?",
                "Sim. Em até 7 dias da compra você pode desistir e receber o valor de volta, como garante o Código de Defesa do Consumidor. Peça pelo WhatsApp."),
            Tuple.Create("Troquei de PC ou formatei. O que faço?",
                "A licença vale por computador. Em um PC novo, abra o app, copie o ID que aparece e mande no nosso WhatsApp que a gente libera para o novo computador."),
            Tuple.Create("O app fica aberto perto do relógio. Isso é normal?",
                "Sim, é assim que o Modo Jogo automático funciona sozinho. Ele gasta quase nada. Se não quiser, vá em \"Modo Jogo\" e desligue \"Ao fechar, continuar perto do relógio\". Para fechar de vez a qualquer momento: botão direito no ícone perto do relógio › Sair."),
            Tuple.Create("Quanto tempo dura a licença?",
                "A licença é vitalícia para o seu computador (a de técnico/loja tem validade e vale em qualquer PC). Você vê os detalhes na tela \"Licença\".")
        };

        public HelpPage()
            : base("Ajuda", "Dúvidas comuns e suporte. Se não achar o que precisa, chame a gente no WhatsApp.") {
            var supportCard = new ActionCard("Precisa de ajuda de uma pessoa?",
                "Nosso suporte responde no WhatsApp. Se for problema no PC do cliente, mande o ID que aparece na tela \"Licença\" junto com a mensagem.", "chat");
            supportCard.GlyphColor = Theme.Good;
            supportCard.Glow = Theme.Good;
            // Opens a chat link with a prefilled message that includes this machine's ID. The text
            // is escaped because it holds spaces, punctuation and accented letters.
            supportCard.AddButton("Falar no WhatsApp", "chat", ButtonKind.Primary, delegate {
                LicensePage.OpenUrl("https://wa.me/" + Brand.WhatsAppNumber + "?text=" + Uri.EscapeDataString("Olá! Preciso de ajuda com o IxsaLio. Meu ID: " + MachineId.Current));
            });
            supportCard.AddButton("Ver o tour de novo", "play", ButtonKind.Secondary, delegate {
                // Passing true reopens the welcome tour on request, from the form that hosts this
                // page.
                TourForm.Show(FindForm(), true);
            });
            Body.Add(supportCard);

            var legalCard = new ActionCard("Termos e privacidade",
                "O que você pode e não pode fazer com o app, quais dados ele usa e como ficam protegidos. Seus direitos pela LGPD também estão lá.", "lock");
            // The boolean picks the document: false opens the terms and true opens the privacy
            // policy.
            legalCard.AddButton("Termos de Uso", "info", ButtonKind.Secondary, delegate { LegalForm.ShowDoc(FindForm(), false); });
            legalCard.AddButton("Política de Privacidade", "lock", ButtonKind.Secondary, delegate { LegalForm.ShowDoc(FindForm(), true); });
            Body.Add(legalCard);

            Body.Add(new SectionHeader("Perguntas frequentes"));
            foreach (var q in Faq) Body.Add(new FaqRow(q.Item1, q.Item2));
        }
    }

    /// <summary>
    /// A question row that expands on click to show its answer. _open switches the row height at
    /// once, while _t fades the answer in and turns the plus sign into a minus.
    /// </summary>
    public class FaqRow : NControl, IAutoHeight {
        readonly string _q;
        readonly string _a;
        bool _open;
        /// <summary>
        /// Animation progress from 0 (closed) to 1 (open). StepMore moves it toward the target.
        /// </summary>
        float _t;

        public FaqRow(string q, string a) { _q = q; _a = a; Cursor = Cursors.Hand; }

        int Pad { get { return Theme.S(18); } }
        /// <summary>
        /// Text width is the row width minus padding on both sides and space for the toggle. At
        /// scale 1, a row 600 wide gets 600 − 36 − 34 = 530.
        /// </summary>
        int TextW(int width) { return width - Pad * 2 - Theme.S(34); }
        /// <summary>
        /// The answer height is measured at the current text width, so it grows when a narrow row
        /// makes the text wrap onto more lines.
        /// </summary>
        int AnswerH(int width) { return Theme.Measure(_a, Theme.Body, TextW(width)).Height; }

        /// <summary>
        /// A closed row is a fixed 54 tall. An open row adds the measured answer plus a 16 margin.
        /// This value changes immediately on click, not through _t.
        /// </summary>
        public int HeightFor(int width) { return Theme.S(54) + (_open ? (AnswerH(width) + Theme.S(16)) : 0); }

        protected override void OnClick(EventArgs e) {
            base.OnClick(e);
            _open = !_open;
            Kick();
            // Asks the parent to lay out again so the rows below move to the new height.
            if (Parent != null) Parent.PerformLayout();
        }

        protected override bool StepMore(float dt) {
            float target = _open ? 1 : 0;
            // The rate of 14 makes opening and closing fast. The method returns true until _t
            // reaches 0 or 1 exactly, which keeps the animation running.
            _t = Anim.Approach(_t, target, dt, 14f);
            return _t != target;
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            RectangleF r = new RectangleF(0, 0, Width - 1, Height - 1);
            // The card border and glow use the stronger of hover and 40% of open progress. An open
            // row therefore stays slightly lit when the mouse leaves.
            Theme.DrawCard(g, r, Theme.S(12), _open ? Theme.Accent2 : Theme.Accent, Math.Max(HoverT, _t * 0.4f));

            Color toggle = Theme.Mix(Theme.Dim, Theme.Accent2, Math.Max(HoverT, _t));
            int tx = Width - Pad - Theme.S(8);
            int cy = Theme.S(27);
            using (Pen p = new Pen(toggle, Theme.Sf(2f))) {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                g.DrawLine(p, tx - Theme.S(7), cy, tx + Theme.S(7), cy);
                // The vertical stroke of the plus shrinks as _t rises. Below half a pixel it is
                // not drawn, so a fully open row shows only the horizontal stroke, a minus.
                float v = Theme.S(7) * (1 - _t);
                if (v > 0.5f) g.DrawLine(p, tx, cy - v, tx, cy + v);
            }
            Theme.Text(g, _q, Theme.H2, Theme.Fore, new Rectangle(Pad, Theme.S(16), TextW(Width), Theme.S(24)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // The answer is drawn only once _t exceeds 0.01. Its alpha is 255 × _t, so at _t 0.5
            // the text is about half visible.
            if (_t > 0.01f) Theme.Text(g, _a, Theme.Body, Theme.A(Theme.Dim, (int)(255 * _t)), new Rectangle(Pad, Theme.S(50), TextW(Width), AnswerH(Width) + Theme.S(4)), TextFormatFlags.WordBreak);
        }
    }

    // ==================== LICENCA ====================

    public class LicensePage : Page {
        /// <summary>
        /// lic may be null. Every field read below checks for null first and falls back to "Não
        /// ativada", "—", "Este computador" or "Vitalícia".
        /// </summary>
        public LicensePage(LicenseInfo lic)
            : base("Licença", "IxsaLio " + Brand.Version) {
            var info = new InfoTable();
            info.ColWeights = new float[] { 1F, 2F };
            info.SetRows(new List<string[]> {
                new string[] { "Situação", lic != null && lic.Valid ? "Ativada" : "Não ativada" },
                new string[] { "Licenciado para", (lic != null ? lic.Customer : null) ?? "—" },
                new string[] { "Tipo", lic != null && lic.Technician ? "Técnico / loja (qualquer PC)" : "Este computador" },
                new string[] { "Validade", (lic != null && lic.Expires != null) ? lic.Expires.Value.ToLocalTime().ToString("dd/MM/yyyy") : "Vitalícia" },
                new string[] { "Versão do app", Brand.Version },
                new string[] { "ID deste PC", MachineId.Current }
            });
            // Only the first row, the status row, uses the highlight colour. Every other cell uses
            // the normal text colour.
            info.CellColor = delegate (int r, int c) { return r == 0 ? Theme.Good : Theme.Fore; };

            var licenseCard = new ActionCard("Sua licença", "A licença vale para este computador. Se trocar de PC ou formatar, fale com o suporte para receber uma nova chave.", "key");
            licenseCard.SetExtra(info);
            licenseCard.AddButton("Copiar ID do PC", "copy", ButtonKind.Secondary, delegate {
                // Clipboard errors are swallowed, and the success status is skipped when copying
                // fails.
                try { Clipboard.SetText(MachineId.Current); Ui.Status("ID copiado.", false); } catch { }
            });
            licenseCard.AddButton("Suporte no WhatsApp", "chat", ButtonKind.Primary, delegate {
                OpenUrl("https://wa.me/" + Brand.WhatsAppNumber + "?text=" + Uri.EscapeDataString("Olá! Preciso de suporte com o IxsaLio. Meu ID: " + MachineId.Current));
            });
            // The update button is added only when the online service is configured. Otherwise the
            // card shows just its copy and support buttons.
            if (Online.Configured) {
                licenseCard.AddButton("Procurar atualizações", "refresh", ButtonKind.Secondary, async delegate {
                    await Ui.Main.CheckForUpdates(true);
                });
            }

            var t = new HRow(0, new LicenseVisual(lic), licenseCard);
            // The card drawing and the details card share the row width in a 1 : 1.45 ratio.
            t.Weights = new float[] { 1F, 1.45F };
            Body.Add(t);
        }

        /// <summary>
        /// UseShellExecute lets the system open a URL with its default handler. Failures are
        /// swallowed, so a broken link does nothing.
        /// </summary>
        public static void OpenUrl(string url) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } }
    }

    // Cartão da licença: metal brunido, brasão e detalhes dourados, feito no GDI+
    public class LicenseVisual : NControl, IAutoHeight {
        readonly LicenseInfo _lic;
        /// <summary>
        /// Horizontal mouse position as a fraction of the width, from 0 to 1. _mx eases toward
        /// _target, and both rest at 0.3 when the mouse is away.
        /// </summary>
        float _mx = 0.3f, _target = 0.3f;
        public LicenseVisual(LicenseInfo lic) { _lic = lic; }
        /// <summary>
        /// Height is 62% of the width, clamped between 200 and 320 scaled units. At scale 1, width
        /// 400 gives 248 and width 600 is capped at 320.
        /// </summary>
        public int HeightFor(int width) { return Math.Max(Theme.S(200), Math.Min(Theme.S(320), (int)(width * 0.62f))); }

        /// <summary>
        /// The width is clamped to at least 1 so a zero-width control cannot divide by zero.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); _target = e.X / (float)Math.Max(1, Width); Kick(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _target = 0.3f; Kick(); }
        /// <summary>
        /// Animation stops once the sheen is within 0.002 of its target. An exact match is never
        /// needed.
        /// </summary>
        protected override bool StepMore(float dt) { _mx = Anim.Approach(_mx, _target, dt, 6f); return Math.Abs(_mx - _target) > 0.002f; }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; Theme.Smooth(g);
            // The card is inset 4 on each side and capped at HeightFor. If layout gives the
            // control extra height, the card keeps its proportions.
            RectangleF r = new RectangleF(Theme.S(4), Theme.S(4), Width - Theme.S(9), Math.Min(Height, HeightFor(Width)) - Theme.S(9));
            float rad = Theme.S(20);

            // A soft glow under the card's bottom edge follows the same horizontal position as the
            // sheen.
            Theme.Glow(g, new PointF(r.X + r.Width * _mx, r.Bottom), r.Width * 0.55f, Theme.Accent, 60);

            using (GraphicsPath path = Theme.Round(r, rad)) {
                // fundo metalico escuro
                using (LinearGradientBrush b = new LinearGradientBrush(RectangleF.Inflate(r, 1, 1), Theme.Mix(Theme.Accent, Theme.Bg, 0.25), Theme.Mix(Theme.Accent2, Theme.Bg, 0.55), 35f))
                    g.FillPath(b, path);
                // The graphics state is saved before clipping to the rounded shape, so the arcs
                // and sheen stay inside the card.
                GraphicsState s = g.Save();
                g.SetClip(path, CombineMode.Intersect);
                // textura de metal brunido
                using (Pen p = new Pen(Color.FromArgb(28, 255, 255, 255), Theme.Sf(1.2f))) {
                    // Seven growing ellipses anchored near the top-right corner. Clipped to the
                    // card, they read as brushed-metal arcs.
                    for (int i = 0; i < 7; i++)
                        g.DrawEllipse(p, r.Right - r.Height * (0.6f + i * 0.16f), r.Y - r.Height * (0.2f + i * 0.08f), r.Height * (1.2f + i * 0.32f), r.Height * (1.2f + i * 0.32f));
                }
                // brilho que segue o mouse
                float cx = r.X + r.Width * _mx;
                // A band 70% of the card wide, centred on the mouse position. Alpha rises from 0
                // to 38 at its middle and falls back to 0.
                using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(cx - r.Width * 0.35f, r.Y, r.Width * 0.7f, r.Height), Color.FromArgb(0, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 0f)) {
                    b.InterpolationColors = new ColorBlend { Colors = new Color[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(38, 255, 255, 255), Color.FromArgb(0, 255, 255, 255) }, Positions = new float[] { 0f, 0.5f, 1f } };
                    g.FillRectangle(b, cx - r.Width * 0.35f, r.Y, r.Width * 0.7f, r.Height);
                }
                // The clip is removed before the outline, logo and text so they are not cut off at
                // the rounded corners.
                g.Restore(s);
                using (Pen p = new Pen(Color.FromArgb(70, 255, 255, 255))) g.DrawPath(p, path);
            }

            // marca no canto
            int pad = Theme.S(24);
            Assets.Draw(g, Assets.Mark, Theme.S(34), r.X + pad, r.Y + pad);
            // The product text starts after the logo's scaled width plus a 12 gap, so it never
            // overlaps the mark.
            int mw = Assets.WidthFor(Assets.Mark, Theme.S(34)) + Theme.S(12);
            Theme.Text(g, "IXSALIO", Theme.SmallBold2, Color.White, new Rectangle((int)(r.X + pad + mw), (int)(r.Y + pad), Theme.S(240), Theme.S(18)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, "Cylelix Studio", Theme.Small, Color.FromArgb(200, 255, 255, 255), new Rectangle((int)(r.X + pad + mw), (int)(r.Y + pad + Theme.S(18)), Theme.S(240), Theme.S(16)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            // brasao
            RectangleF cr = new RectangleF(r.Right - pad - Theme.S(46), r.Y + pad, Theme.S(46), Theme.S(34));
            // Draws a gold rounded tile with two vertical lines and one horizontal line dividing
            // it into six cells.
            Theme.FillRoundGradient(g, cr, Theme.S(7), Theme.Hex("#F5D77A"), Theme.Hex("#B8902F"), 45f);
            using (Pen p = new Pen(Color.FromArgb(90, 80, 60, 10))) {
                g.DrawLine(p, cr.X + cr.Width / 3f, cr.Y + 4, cr.X + cr.Width / 3f, cr.Bottom - 4);
                g.DrawLine(p, cr.X + cr.Width * 2 / 3f, cr.Y + 4, cr.X + cr.Width * 2 / 3f, cr.Bottom - 4);
                g.DrawLine(p, cr.X + 4, cr.Y + cr.Height / 2f, cr.Right - 4, cr.Y + cr.Height / 2f);
            }

            // numero de identificacao em destaque
            string id = MachineId.Current ?? "";
            // Only the last four characters of the machine ID are shown, behind dot groups. An ID
            // of four characters or fewer, or an empty one, is shown as it is.
            string shown = id.Length > 4 ? "••••  ••••  ••••  " + id.Substring(id.Length - 4) : id;
            Theme.Text(g, shown, Theme.H1, Color.White, new Rectangle((int)(r.X + pad), (int)(r.Y + r.Height * 0.46f), (int)(r.Width - pad * 2), Theme.S(28)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            // rodape com nome do titular e validade
            Theme.Text(g, "LICENCIADO PARA", Theme.Tiny, Color.FromArgb(190, 255, 255, 255), new Rectangle((int)(r.X + pad), (int)(r.Bottom - pad - Theme.S(38)), Theme.S(220), Theme.S(14)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, ((_lic != null ? _lic.Customer : null) ?? "—").ToUpperInvariant(), Theme.H2, Color.White, new Rectangle((int)(r.X + pad), (int)(r.Bottom - pad - Theme.S(22)), (int)(r.Width * 0.6f), Theme.S(22)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // A technician license replaces the "VALIDADE" caption with "TÉCNICO". The value below
            // it still comes from the expiry date.
            string exp = (_lic != null && _lic.Technician) ? "TÉCNICO" : "VALIDADE";
            // Uses a two-digit year to fit the narrow right column. A missing expiry shows
            // "VITALÍCIA".
            string val = (_lic != null && _lic.Expires != null) ? _lic.Expires.Value.ToLocalTime().ToString("dd/MM/yy") : "VITALÍCIA";
            Theme.Text(g, exp, Theme.Tiny, Color.FromArgb(190, 255, 255, 255), new Rectangle((int)(r.Right - pad - Theme.S(140)), (int)(r.Bottom - pad - Theme.S(38)), Theme.S(140), Theme.S(14)), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            Theme.Text(g, val, Theme.H2, Color.White, new Rectangle((int)(r.Right - pad - Theme.S(140)), (int)(r.Bottom - pad - Theme.S(22)), Theme.S(140), Theme.S(22)), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
    }

    // ==================== MOUSE E TECLADO ====================

    public class MousePage : Page {
        /// <summary>
        /// Rows are kept so the recommended-apply button and the first-show state load act on every
        /// tweak on this page.
        /// </summary>
        readonly List<TweakRow> _rows = new List<TweakRow>();

        public MousePage()
            : base("Mouse e teclado", "Menos atraso entre a sua mão e o jogo. Só ajustes que funcionam de verdade, e um teste para medir antes e depois.") {
            Header.AddButton("Aplicar recomendados", "bolt", ButtonKind.Primary, async delegate { await Ui.ApplyRecommended(_rows); });

            // The polling-rate test is placed above the tweak list so the user can measure before
            // and after applying.
            Body.Add(new MouseHzTest());

            // These IDs are listed first, in this order. An ID missing from the catalog is dropped
            // instead of producing an empty row.
            string[] pinned = { "game.mouse", "input.usbsuspend", "input.keydelay", "game.stickykeys", "input.sens11" };
            // After the pinned tweaks come the rest of the "Mouse e teclado" category, minus any
            // pinned ID, so no tweak appears twice. A pinned tweak from another category still
            // appears.
            var tweaks = pinned.Select(delegate (string id) { return TweakCatalog.All.FirstOrDefault(delegate (Tweak t) { return t.Id == id; }); }).Where(delegate (Tweak t) { return t != null; })
                .Concat(TweakCatalog.ByCategory("Mouse e teclado").Where(delegate (Tweak t) { return !pinned.Contains(t.Id); }));

            Body.Add(new SectionHeader("Ajustes") { Sub = "Cada um pode ser desfeito quando quiser. Nenhum precisa reiniciar o PC." });
            foreach (var t in tweaks) {
                var row = new TweakRow(t);
                // Each row is bound through Ui before it is added to the list, so every row has
                // been bound by the time the columns are built.
                Ui.BindTweakRow(row);
                _rows.Add(row);
            }

            // Columns are built only after the list is complete, so each row is placed once.
            TweaksPage.AddInColumns(Body, _rows);
        }

        /// <summary>
        /// The current state of each tweak is read on first show, not in the constructor, so
        /// building the page does not trigger those reads.
        /// </summary>
        protected override void FirstShow() { Ui.LoadStates(_rows); }
    }
}
