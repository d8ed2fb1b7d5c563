/*
 * Modal window holding two fixed texts, the terms of use and the privacy policy, shown one at a
 * time in a read-only text box with two buttons acting as tabs. ShowTab is the only switch: it
 * sets _privacy, swaps the text, swaps which button has the primary look, and repaints. OnPaint
 * reads _privacy to choose the heading. ShowDoc creates, shows and disposes the window in one
 * call. The text box sits over a rounded panel that OnPaint sizes from the box's own height, so
 * the two stay aligned.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI
{
    /// <summary>Termos de Uso e Política de Privacidade (LGPD), com uma aba para cada.</summary>
    public class LegalForm : Form
    {
        /// <summary>
        /// Lines are joined with CRLF, the break a multiline TextBox shows as a new line; the empty
        /// entries become blank lines between sections.
        /// </summary>
        static readonly string Terms = string.Join("\r\n", new[]
        {
            "TERMOS DE USO DO IXSALIO",
            "",
            "1. O que é. O IxsaLio, da Cylelix Studio, é um programa para Windows que limpa arquivos temporários, ajusta configurações do sistema, mede o desempenho do PC e ajuda na hora de jogar.",
            "",
            "2. Licença. A licença vale para um computador (identificado pelo ID do PC). A licença de técnico/loja vale em qualquer PC até a data de validade. A licença é pessoal: não pode ser revendida nem compartilhada. É proibido modificar, descompilar ou burlar a verificação da licença.",
            "",
            "3. O que o app muda. Cada ajuste muda configurações do Windows (registro, serviços, plano de energia, DNS e outras). O valor original de cada uma fica guardado, e você pode desfazer um ajuste desligando a chave dele ou tudo de uma vez em \"Reparo e segurança\". A limpeza apaga arquivos temporários e caches, e a remoção de apps tira apps do Windows que você escolher; isso não é desfeito pelo \"Desfazer tudo\".",
            "",
            "4. Seus cuidados. Antes de otimizar, crie um ponto de restauração e mantenha cópia dos seus arquivos importantes, como com qualquer programa que mexe no sistema. Você decide o que aplicar.",
            "",
            "5. Jogos. O Modo Jogo não abre, não lê e não altera nenhum jogo. Mesmo assim, as regras de cada jogo e do seu anti-cheat são do fabricante dele.",
            "",
            "6. Internet. A licença, a conta, as atualizações e o aviso de PC ativo usam os servidores da Cylelix. Os testes de ping, DNS e velocidade falam com servidores de terceiros só quando você os roda.",
            "",
            "7. Garantia. O app é fornecido como está, dentro do que a lei permite. A Cylelix não responde por perdas causadas por uso diferente do indicado no app.",
            "",
            "8. Reembolso. Em até 7 dias da compra você pode desistir e receber o valor de volta, como garante o Código de Defesa do Consumidor. Peça pelo WhatsApp do suporte.",
            "",
            "9. Mudanças. Estes termos podem mudar com novas versões do app. A versão atual fica sempre aqui, em Ajuda › Termos e privacidade.",
        });

        /// <summary>
        /// Built the same way as Terms. The doubled backslash inside the folder path is the C#
        /// escape for a single backslash.
        /// </summary>
        static readonly string Privacy = string.Join("\r\n", new[]
        {
            "POLÍTICA DE PRIVACIDADE DO IXSALIO",
            "",
            "Esta política explica quais dados o IxsaLio usa e por quê, conforme a Lei Geral de Proteção de Dados (LGPD, Lei 13.709/2018).",
            "",
            "1. O que fica neste PC. Tudo o que o app precisa para funcionar fica na pasta de dados dele (%ProgramData%\\IxsaLio): configurações, os valores originais de cada ajuste (para desfazer), o histórico de alterações, as medições de antes e depois, o registro de erros (log), a licença e, se você usar, o nome, a foto e a sessão da sua conta. Nada disso sai do PC, a não ser o que está no item 2.",
            "",
            "2. O que vai para os servidores da Cylelix.",
            "• Licença: o ID do PC (um código calculado a partir do hardware, que não revela os números de série) e, se você ativar assim, o seu e-mail.",
            "• Aviso de PC ativo (a cada 3 horas, com o app aberto): ID do PC, versão do app, tipo de licença, quantas vezes cada tela foi aberta e as mensagens de erro do app, para corrigir falhas. Sem nome, e-mail ou arquivos.",
            "• Atualizações: o app pergunta se há versão nova e só instala atualizações com assinatura válida.",
            "• Conta (opcional): nome, e-mail, senha e foto. A senha vai por conexão segura e não fica guardada neste PC, só um código de sessão.",
            "• Backup na nuvem (opcional, com a conta): suas preferências do app, a lista de ajustes aplicados e o nome do computador. Nunca vão senha, licença ou dados da conta.",
            "• Ranking, indicações e avaliações (opcionais): a pontuação e as peças do PC quando você entra no ranking, o código de indicação e a nota e o comentário que você enviar.",
            "",
            "3. O que o app não faz. Não grava a tela, não registra o que você digita, não envia seus arquivos, fotos, senhas ou histórico de navegação e não tem propaganda. A limpeza e o analisador de disco olham nomes e tamanhos de arquivos só no seu PC.",
            "",
            "4. Terceiros. Os testes de ping, DNS e velocidade conversam com servidores de terceiros (como Cloudflare, Google e servidores de jogos), que veem o seu IP como em qualquer conexão. Nenhum dado seu é vendido ou repassado.",
            "",
            "5. Segurança. A comunicação com a Cylelix usa HTTPS, a licença é assinada digitalmente e a pasta de dados fica protegida no Windows.",
            "",
            "6. Seus direitos (LGPD). Você pode pedir confirmação, acesso, correção e exclusão dos seus dados, e retirar o consentimento. Em Minha conta você troca ou remove a foto e o nome, e pode sair da conta ou remover a licença do PC. Para o resto, fale com o suporte pelo WhatsApp, informando o ID do PC.",
            "",
            "7. Guarda. Os dados da conta e do backup ficam guardados enquanto a conta existir; os dados deste PC, até você apagá-los ou desinstalar o app.",
        });

        /// <summary>
        /// Their Kind is swapped by ShowTab so that the active tab always has the primary style.
        /// </summary>
        private readonly NButton _tabTerms, _tabPrivacy;
        private readonly TextBox _box = new TextBox();
        /// <summary>
        /// true while the privacy text is shown. OnPaint uses it for the heading.
        /// </summary>
        private bool _privacy;

        /// <summary>
        /// The tab is chosen before ShowDialog, so the first paint already shows the right text.
        /// The using block disposes the form, since closing a modal form does not dispose it.
        /// </summary>
        public static void ShowDoc(IWin32Window owner, bool privacy)
        {
            using (var f = new LegalForm()) { f.ShowTab(privacy); f.ShowDialog(owner); }
        }

        public LegalForm()
        {
            Text = "Termos e privacidade";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Bg; ForeColor = Theme.Fore; Font = Theme.Body;
            DoubleBuffered = true;
            ClientSize = new Size(Theme.S(680), Theme.S(640));
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            int pad = Theme.S(28);
            _tabTerms = new NButton("Termos de Uso", "info", ButtonKind.Primary);
            _tabPrivacy = new NButton("Política de Privacidade", "lock", ButtonKind.Secondary);
            // The two tab buttons sit side by side, each as wide as its label needs, with an S(8)
            // gap.
            _tabTerms.SetBounds(pad, Theme.S(86), _tabTerms.PreferredWidth, Theme.S(38));
            _tabPrivacy.SetBounds(_tabTerms.Right + Theme.S(8), Theme.S(86), _tabPrivacy.PreferredWidth, Theme.S(38));
            _tabTerms.Click += (s, e) => ShowTab(false);
            _tabPrivacy.Click += (s, e) => ShowTab(true);
            Controls.Add(_tabTerms); Controls.Add(_tabPrivacy);

            // The text sits inside the rounded panel painted by OnPaint.
            _box.Multiline = true; _box.ReadOnly = true; _box.ScrollBars = ScrollBars.Vertical; _box.WordWrap = true;
            // No border, so the box blends into the rounded panel that OnPaint draws around it.
            _box.BorderStyle = BorderStyle.None;
            // Card2 matches the panel fill in OnPaint, so the box does not show as a separate
            // rectangle.
            _box.BackColor = Theme.Card2; _box.ForeColor = Theme.Fore; _box.Font = Theme.Body;
            // The panel starts at S(140) and is S(28) taller than the box, leaving an S(14) margin
            // above and below. Horizontally the box is inset S(14) on the left and S(6) on the
            // right. Ignoring S, its height is 640 − 154 − 28 − 72 = 386.
            _box.SetBounds(pad + Theme.S(14), Theme.S(154), ClientSize.Width - pad * 2 - Theme.S(20), ClientSize.Height - Theme.S(154) - pad - Theme.S(72));
            Controls.Add(_box);

            var close = new NButton("Fechar", null, ButtonKind.Secondary);
            // Bottom-right corner; the footer text in OnPaint is kept S(140) narrower so it does
            // not run under this button.
            close.SetBounds(ClientSize.Width - pad - Theme.S(130), ClientSize.Height - pad - Theme.S(40), Theme.S(130), Theme.S(40));
            close.Click += (s, e) => Close();
            Controls.Add(close);
            // Terms is the default tab; ShowDoc may switch to privacy right after construction.
            ShowTab(false);
        }

        private void ShowTab(bool privacy)
        {
            _privacy = privacy;
            // The whole text is replaced on each switch, so the scroll position starts over.
            _box.Text = privacy ? Privacy : Terms;
            // Collapses any selection to a caret at the start of the new text.
            _box.Select(0, 0);
            _tabTerms.Kind = privacy ? ButtonKind.Secondary : ButtonKind.Primary;
            _tabPrivacy.Kind = privacy ? ButtonKind.Primary : ButtonKind.Secondary;
            // Each button is repainted so its new Kind shows, and the form is repainted so the
            // heading follows _privacy.
            _tabTerms.Invalidate(); _tabPrivacy.Invalidate();
            Invalidate();
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Themes.SetCaption(this); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.Smooth(g);
            int pad = Theme.S(28), w = ClientSize.Width - pad * 2;
            Theme.Glow(g, new PointF(ClientSize.Width, 0), Theme.S(240), Theme.Accent, 35);
            Theme.Text(g, "TERMOS E PRIVACIDADE", Theme.Tiny, Theme.Accent2, new Rectangle(pad, Theme.S(26), w, Theme.S(16)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Theme.Text(g, _privacy ? "Política de Privacidade" : "Termos de Uso", Theme.Title, Theme.Fore, new Rectangle(pad, Theme.S(42), w, Theme.S(34)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // Derived from the box height, so moving or resizing the box in the constructor also
            // moves the panel.
            var r = new RectangleF(pad, Theme.S(140), w, _box.Height + Theme.S(28));
            Theme.FillRound(g, Theme.Card2, r, Theme.S(14));
            Theme.DrawRound(g, Theme.Border, r, Theme.S(14), 1);
            // The footer is built from Brand.Version at each paint.
            Theme.Text(g, "IxsaLio " + Brand.Version + "  ·  Cylelix Studio", Theme.Small, Theme.Faint, new Rectangle(pad, ClientSize.Height - pad - Theme.S(40), w - Theme.S(140), Theme.S(40)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }
}
