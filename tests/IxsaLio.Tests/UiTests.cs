using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Cylelix.Core;
using Cylelix.UI;
using Cylelix.UI.Pages;
using Xunit;
using static IxsaLio.Tests.Gui;

namespace IxsaLio.Tests
{
    /// <summary>
    /// The classic look's rules, driven on the test thread as on the UI thread: a WinForms
    /// context takes the continuations and DoEvents runs them.
    /// </summary>
    public class UiTests : IDisposable
    {
        readonly SynchronizationContext _prev = SynchronizationContext.Current;

        public UiTests() { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); }
        public void Dispose() { SynchronizationContext.SetSynchronizationContext(_prev); }

        static TweakRow Row(Func<bool> check, Action revert)
        {
            return new TweakRow(new ActionTweak
            {
                Id = "", Title = "Teste", Description = "Ajuste de teste", Check = check, OnApply = delegate { }, OnRevert = revert
            });
        }

        [Fact]
        public void LoadedStatesMoveTheSwitchWithoutRequestingAChange()
        {
            int reverts = 0;
            var row = Row(() => true, () => reverts++);
            var asked = new List<bool>();
            row.Requested += (r, on) => asked.Add(on);
            Ui.LoadStates(new List<TweakRow> { row });
            Pump(() => !row.Switch.Busy, 20);
            Assert.True(row.Switch.Checked);
            Assert.Empty(asked);
            // The user's click asks for the opposite state; only the listener may change the tweak.
            Click(row.Switch);
            Assert.Equal(new[] { false }, asked);
            Assert.True(row.Switch.Checked);
            Assert.Equal(0, reverts);
        }

        [Fact]
        public void FailedRevertIsReportedAndTheSwitchShowsTheRealState()
        {
            var row = Row(() => true, () => throw new InvalidOperationException("registro bloqueado"));
            Ui.BindTweakRow(row);
            Ui.LoadStates(new List<TweakRow> { row });
            Pump(() => !row.Switch.Busy, 20);
            // The worker's exception must come back out of Ui.Work to the row's handler, which
            // reports it in a dialog: this timer answers the dialog from inside its modal loop.
            string dialog = null;
            using (var closer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                closer.Tick += delegate
                {
                    foreach (var f in Application.OpenForms.OfType<DarkDialog>().ToList()) { dialog = f.Text; f.Close(); }
                };
                closer.Start();
                Click(row.Switch);
                Pump(() => dialog != null && !row.Switch.Busy, 20);
            }
            Assert.Equal("Não foi possível desfazer", dialog);
            Assert.True(row.Switch.Checked);
        }

        [Fact]
        public void ReloadingProgramsKeepsTheSearchCardAndCounterAndDropsTheRest()
        {
            var page = new ProgramsPage();
            page.Shown();
            Pump(() => page.Body.Controls.Count >= 2, 20);
            Control search = page.Body.Controls[0], count = page.Body.Controls[1];
            var old = new Label();
            page.Body.Add(old);
            Click(page.Header.Controls.OfType<NButton>().Single(b => b.Text == "Atualizar"));
            Pump(() => old.IsDisposed, 20);
            Assert.False(search.IsDisposed || count.IsDisposed);
            Assert.Same(search, page.Body.Controls[0]);
            Assert.Same(count, page.Body.Controls[1]);
            page.Dispose();
        }
    }
}
