using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Cylelix.UI
{
    /// <summary>Anything that animates by itself with time.</summary>
    public interface IAnimated { bool Step(float dt); }
    /// <summary>An ambient animation that, on desligar, shows a single frame and stops.</summary>
    public interface IAmbient : IAnimated { }


    /// <summary>Clock and escalonador of the animations.</summary>
    public static class Anim
    {
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so Step and Invalidate never run
        /// concurrently; 16 ms is about 60 ticks per second.
        /// </summary>
        private static readonly Timer Clock = new Timer { Interval = 16 };
        private static readonly HashSet<Control> Active = new HashSet<Control>();
        private static readonly List<WeakReference> AmbientControls = new List<WeakReference>();
        private static readonly Stopwatch Watch = Stopwatch.StartNew();
        private static double _last;
        private static long _frame;
        /// <summary>
        /// Null means the mode is resolved again from the setting on the next read of Mode.
        /// </summary>
        private static AnimMode? _mode;

        public static float Now { get { return (float)Watch.Elapsed.TotalSeconds; } }

        static Anim() { Clock.Tick += Tick; }

        // ---- mode ----
        public static AnimMode Mode
        {
            get
            {
                if (_mode.HasValue) return _mode.Value;
                string v = Core.Settings.Get("animacoes", "auto");
                _mode = v == "completas" ? AnimMode.Full
                      : v == "leves" ? AnimMode.Light
                      : v == "desligadas" ? AnimMode.Off
                      : AutoMode;
                return _mode.Value;
            }
        }

        public static AnimMode AutoMode
        {
            get
            {
                try
                {
                    if (SystemInformation.TerminalServerSession) return AnimMode.Light;
                    // Four or fewer logical processors are treated as a weak machine.
                    if (Environment.ProcessorCount <= 4) return AnimMode.Light;
                    ulong mb = Core.SysInfo.Memory().TotalMb;
                    // A reading of 0 is taken as unknown and does not force Light; below 6144 MB
                    // (6 GB) it does.
                    if (mb > 0 && mb < 6144) return AnimMode.Light;
                }
                catch { }
                // Any failure while probing the machine also ends here, at Full.
                return AnimMode.Full;
            }
        }

        public static string SettingValue { get { return Core.Settings.Get("animacoes", "auto"); } }

        public static void SetMode(string value)
        {
            Core.Settings.Set("animacoes", value);
            // Clear the cache before WakeAll, so the controls it requests see the new mode.
            _mode = null;
            WakeAll();
        }

        public static bool AppActive
        {
            get
            {
                try { return Form.ActiveForm != null; }
                catch { return true; }
            }
        }

        /// <summary>Ambient animation only in "completas" and with the app on the screen. The data always updates.</summary>
        public static bool Ambient { get { return Mode == AnimMode.Full && AppActive; } }

        /// <summary>Asks for frames — only the visible controls are repainted.</summary>
        public static void Request(Control c)
        {
            if (c == null || c.IsDisposed || !(c is IAnimated)) return;
            // Weak references keep closed controls collectable; the Target check keeps one entry
            // per control.
            if (c is IAmbient && !AmbientControls.Any(w => w.Target == c)) AmbientControls.Add(new WeakReference(c));
            // In Off mode the control never joins Active: it is stepped at most four times with dt
            // = 1 s, stopping once Step returns false, then painted once.
            if (Mode == AnimMode.Off)
            {
                // inactive: only the resolved state, in a single frame
                try { for (int i = 0; i < 4 && ((IAnimated)c).Step(1f); i++) { } } catch { }
                c.Invalidate();
                return;
            }
            Active.Add(c);
            // Resets the last tick time, so idle time before the start is not counted in the first
            // dt.
            if (!Clock.Enabled) { _last = Watch.Elapsed.TotalSeconds; Clock.Start(); }
        }

        /// <summary>Starts the visible ambient ones again (ex.: after the mode changes).</summary>
        public static void WakeAll()
        {
            // Prune collected and disposed controls before they are requested.
            AmbientControls.RemoveAll(w => { var c = w.Target as Control; return c == null || c.IsDisposed; });
            // Iterate a copy so Request can run while the list is walked.
            foreach (var w in AmbientControls.ToList())
            {
                var c = w.Target as Control;
                if (c != null && c.Visible) Request(c);
            }
        }

        private static void Tick(object sender, EventArgs e)
        {
            double now = Watch.Elapsed.TotalSeconds;
            // dt is kept between 1 ms and 50 ms: after a 300 ms stall a step still advances only
            // 0.05 s, so nothing jumps.
            float dt = (float)Math.Min(0.050, Math.Max(0.001, now - _last));
            _last = now;
            _frame++;
            bool halfRate = (_frame & 1) == 0; // ambient efeitos: ~30 fps

            // Iterate a copy, because finished controls are removed from Active inside the loop.
            foreach (Control c in Active.ToList())
            {
                if (c.IsDisposed) { Active.Remove(c); continue; }
                bool keep;
                // A Step that throws counts as finished and drops out of the loop.
                try { keep = ((IAnimated)c).Step(dt); } catch { keep = false; }
                // ambient repaints skip half the frames; data repaints all
                if (c.Visible && (!(c is IAmbient) || halfRate || !keep)) c.Invalidate();
                if (!keep) Active.Remove(c);
            }
            // The timer runs only while something animates; Request starts it again.
            if (Active.Count == 0) Clock.Stop();
        }

        // ---- easing / exp spring ----
        /// <summary>Smooth approximation framerate-independent (spring).</summary>
        public static float Approach(float current, float target, float dt, float speed = 12f)
        {
            // This reads the cached field, not Mode, so it does not snap while the mode is still
            // unresolved.
            if (_mode == AnimMode.Off) return target;
            // Exponential factor: speed 12 and dt 0.016 give k ≈ 0.175, and two 8 ms steps land
            // where one 16 ms step does.
            float k = (float)(1 - Math.Exp(-speed * dt));
            float next = current + (target - current) * k;
            // Snaps within 0.2% of the target (at least 0.002): for target 100, anything within
            // 0.2. Without this the value never settles.
            if (Math.Abs(target - next) < 0.002f * Math.Max(1f, Math.Abs(target))) return target;
            return next;
        }

        public static float EaseOutCubic(float t) { t = Clamp01(t); return (float)(1 - Math.Pow(1 - t, 3)); }
        public static float EaseInOut(float t) { t = Clamp01(t); return t < 0.5f ? 4 * t * t * t : (float)(1 - Math.Pow(-2 * t + 2, 3) / 2); }
        public static float Clamp01(float t) { return t < 0 ? 0 : (t > 1 ? 1 : t); }

        // ---- effect helpers ----
        /// <summary>Ambient pulse 0..1 (like ".pulsante" — opacity).</summary>
        public static float Pulse(float speed = 1.4f, float phase = 0f)
        {
            // Without ambient animation the pulse holds a constant 0.6.
            if (!Ambient) return 0.6f; // stays in the "arrived" state, visible
            // A sine mapped to 0..1; at speed 1.4 one cycle lasts 2 / 1.4 ≈ 1.43 s.
            return (float)(0.5 + 0.5 * Math.Sin(Now * speed * Math.PI + phase));
        }

        /// <summary>Controle realmente in view: window visible and not minimized.</summary>
        public static bool OnScreen(Control c)
        {
            if (c == null || c.IsDisposed || !c.Visible) return false;
            Form f = c.FindForm();
            // A minimized window still reports Visible, so its state is checked too.
            return f != null && f.Visible && f.WindowState != FormWindowState.Minimized;
        }

        /// <summary>Loop that must never stop (spinner, decoding marquee): ambient but with the controle in view.</summary>
        public static bool KeepAmbient(Control c) { return Ambient && OnScreen(c); }
    }
}
