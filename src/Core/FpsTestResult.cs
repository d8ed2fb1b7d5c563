/*
 * Plain data holder for one FPS test: game, executable, label, when it ran, and the Avg, Low, Max
 * and Seconds figures.
 */
using System;
using System.ServiceProcess;
using System.Windows.Forms;

namespace Cylelix.Core
{
    /// <summary>Resultado de um teste de FPS.</summary>
    public sealed class FpsTestResult
    {
        public string Game;
        public string Exe;
        public string Label;
        public DateTime When;
        public int Avg;
        public int Low;
        public int Max;
        public int Seconds;
    }
}
