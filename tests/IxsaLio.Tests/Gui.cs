using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace IxsaLio.Tests
{
    /// <summary>Driving the program's windows from a test, as a user and the message loop would.</summary>
    static class Gui
    {
        /// <summary>Runs the message loop until done() holds, for at most that many seconds.</summary>
        public static void Pump(Func<bool> done, int seconds = 30)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(5); }
            Assert.True(done());
        }

        /// <summary>A user click, as the control gets it from the mouse.</summary>
        public static void Click(Control c)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
        }

        /// <summary>Every control inside c, at any depth.</summary>
        public static IEnumerable<Control> All(Control c)
        {
            foreach (Control k in c.Controls.Cast<Control>().ToList()) { yield return k; foreach (var d in All(k)) yield return d; }
        }
    }
}
