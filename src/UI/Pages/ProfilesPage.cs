using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Cylelix.Core;

namespace Cylelix.UI.Pages
{
    /// <summary>Perfis de 1 clique: um cartão por perfil, que aplica de uma vez o pacote de ajustes dele.</summary>
    public class ProfilesPage : Page
    {
        private readonly List<ProfileCard> _cards = new List<ProfileCard>();
        private bool _working;

        public ProfilesPage()
            : base("Perfis de 1 clique", "Escolha como você usa o PC e o Cylelix aplica o pacote certo de ajustes.")
        {
            Color[] colors = { Theme.Accent2, Theme.Violet, Theme.Good };
            for (int i = 0; i < Profiles.All.Count; i++)
            {
                var p = Profiles.All[i];
                _cards.Add(new ProfileCard(p, colors[i % colors.Length], () => Activate(p)));
            }
            Body.Add(new HRow(0, _cards.ToArray()));
        }

        /// <summary>
        /// The active profile can change elsewhere (web look), so the badge is re-read on every show.
        /// </summary>
        protected override void EveryShow() { MarkActive(); }

        private void MarkActive()
        {
            string id = Profiles.ActiveId;
            foreach (var c in _cards) { c.Active = c.Profile.Id == id; c.Invalidate(); }
        }

        private async Task Activate(Profile p)
        {
            if (_working) return;
            _working = true;
            try
            {
                var plan = await Ui.Work("Conferindo o que muda...", () => Profiles.Plan(p));
                // Nothing to change: the profile is already in place and only gets marked active.
                if (plan.Item1.Count == 0 && plan.Item2.Count == 0)
                {
                    Profiles.ActiveId = p.Id;
                    MarkActive();
                    Ui.Status(p.Name + " já está aplicado neste PC.");
                    return;
                }
                string text = "";
                if (plan.Item1.Count > 0) text += "Vai ligar:\n• " + string.Join("\n• ", plan.Item1.Select(t => t.Title)) + "\n\n";
                if (plan.Item2.Count > 0) text += "Vai desfazer:\n• " + string.Join("\n• ", plan.Item2.Select(t => t.Title)) + "\n\n";
                if (!Ui.Confirm("Ativar " + p.Name, text + "Cada ajuste pode ser desfeito depois.", "Ativar perfil")) return;
                if (!await Ui.EnsureSafetyAsync()) return;
                int n = await Ui.Work("Ativando " + p.Name + "...", () => Profiles.Run(p, s => Ui.Status(s, true)));
                MarkActive();
                Ui.Status(string.Format("{0} ativado: {1} ajuste(s) alterado(s).", p.Name, n));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Ui.Error("Não foi possível ativar o perfil", ex.Message); }
            finally { _working = false; }
        }
    }
}
