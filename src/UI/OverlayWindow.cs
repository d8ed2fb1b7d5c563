/*
 * Shows live system metrics in a borderless, topmost, click-through layered window drawn as a
 * horizontal pill. The metrics are CPU, GPU and RAM load with bars and temperature badges, plus
 * FPS, ping, board temperature, clock and a test countdown. Sample is called periodically to read
 * counters and sensors into fields and feed benchmark sessions, then re-renders when the window is
 * visible. Render asks Draw for a 32-bit ARGB bitmap sized to the enabled cells, and Push hands it
 * to UpdateLayeredWindow. Draw also records _size, which Place needs for edge math, so Place
 * renders first whenever no size is known yet.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI
{
    internal sealed class OverlayWindow : Form
    {
        /// <summary>
        /// Stays null if its constructor threw; every use checks for null, so the GPU reading then
        /// remains -1.
        /// </summary>
        private Perf _perf;
        /// <summary>
        /// Previous idle, kernel and user totals from GetSystemTimes, seeded in the constructor so
        /// the first Sample already yields a delta; _cpu and _ram hold the last percentages.
        /// </summary>
        private long _li, _lk, _lu; private int _cpu, _ram;
        // ------------------------------------------------ render layered
        private bool _pendingFps;
        /// <summary>
        /// Null means no reading; a null temperature hides the badge, and a null board temperature
        /// hides the whole PLACA cell.
        /// </summary>
        private double? _cpuT, _gpuT, _ramT, _mbT;
        /// <summary>
        /// Size of the last bitmap built by Draw; stays empty until the first Draw.
        /// </summary>
        private Size _size = Size.Empty;
        /// <summary>
        /// Loaded lazily from Assets.Mark on the first Draw and shared by all instances.
        /// </summary>
        private static Bitmap _mark;                                    // logo da marca
        /// <summary>
        /// Scale factor the cached fonts were last built for.
        /// </summary>
        private static float _fk;
        private static Font FLabel, FValue, FTemp;
        private static readonly Color CRed = Color.FromArgb(255, 84, 84), CAmber = Color.FromArgb(255, 194, 26),
            CGreen = Color.FromArgb(110, 231, 160), CBlue = Color.FromArgb(96, 140, 255), CCyan = Color.FromArgb(34, 211, 238);
        /// <summary>
        /// Carries Overlay.Scale; Px applies Theme.S and then the factor and rounds to whole
        /// pixels, while PxF does the same in float. For example, if Theme.S(14) gave 14 at a
        /// factor of 1.5, Px would return 21.
        /// </summary>
        private struct Zoom { public float Factor; }
        private static int Px(int v, ref Zoom a) { return (int)Math.Round(Theme.S(v) * a.Factor); }
        private static float PxF(float v, ref Zoom a) { return Theme.Sf(v) * a.Factor; }

        /// <summary>
        /// The only path by which pixels reach the screen, since the window is layered and nothing
        /// is painted in OnPaint.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref Point pptDst, ref Size psize,
            IntPtr hdcSrc, ref Point pprSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr h);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr h, IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr dc, IntPtr o);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr o);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint f);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr h, int cmd);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr h, int i);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr h, int i, int v);

        /// <summary>
        /// Pack = 1 keeps the four bytes in native order: blend op, flags, constant alpha, alpha
        /// format.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BLENDFUNCTION
        {
            public byte Op, Flags, Alpha, Format;
        }

        private static void Fonts(float k)
        {
            // Fonts are rebuilt only on the first call or when the scale moves by 0.01 or more.
            if (FLabel != null && Math.Abs(_fk - k) < 0.01f) return;
            _fk = k;
            // rótulos em Inter SemiBold, valores em Archivo
            FLabel = BrandFonts.Get(BrandFonts.InterSemiBold, 7.2f * k, FontStyle.Regular);
            FValue = BrandFonts.Get(BrandFonts.Archivo, 12f * k, FontStyle.Regular);
            FTemp = BrandFonts.Get(BrandFonts.InterSemiBold, 8f * k, FontStyle.Regular);
        }

        private readonly Sensors _sensors = new Sensors();
        /// <summary>
        /// A value of -1 means unavailable; Draw hides FPS and ping when they are negative, and
        /// hides GPU when it is negative and no temperature exists either.
        /// </summary>
        private int _gpu = -1, _fps = -1, _ping = -1;

        /// <summary>
        /// Rolling histories, each capped at 24 values by Push.
        /// </summary>
        private readonly Queue<int> _cpuH = new Queue<int>(), _gpuH = new Queue<int>(), _ramH = new Queue<int>();

        /// <summary>
        /// Keeps focus with the game when the overlay is shown.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                // LAYERED is required for UpdateLayeredWindow, and TRANSPARENT (0x20) lets clicks
                // pass through; SetMovable toggles that bit later.
                p.ExStyle |= 0x08000000 | 0x00080000 | 0x80 | 0x20 | 0x08 /*WS_EX_NOACTIVATE | LAYERED | TOOLWINDOW | TRANSPARENT | TOPMOST*/;
                return p;
            }
        }

        public OverlayWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            // Failures are swallowed: _perf stays null, and if GetSystemTimes fails the baseline
            // stays zero, so the first CPU delta spans the whole uptime.
            try { _perf = new Perf(); } catch { }
            try { Native.GetSystemTimes(out _li, out _lk, out _lu); } catch { }
        }

        public void ShowNoActivate()
        {
            // A layered window shows nothing until UpdateLayeredWindow runs, so it renders right
            // after showing.
            ShowWindow(Handle, 4 /*SW_SHOWNOACTIVATE*/);
            Render();
        }

        public void SetMovable(bool on)
        {
            _movable = on;
            // Index -20 is GWL_EXSTYLE; clearing 0x20 makes the window hit-testable so it can be
            // dragged. The re-render shows or removes the dashed cyan border.
            int ex = GetWindowLong(Handle, -20);
            SetWindowLong(Handle, -20, on ? ex & ~0x20 : ex | 0x20); // transparente a cliques p/ poder arrastar
            if (Visible) Render();
        }

        protected override void WndProc(ref Message m)
        {
            // Modo movimentação: arrasta pelo overlay via HTCAPTION e grava a nova posição
            if (_movable && m.Msg == 0x84 /*WM_NCHITTEST*/) { m.Result = (IntPtr)2; return; }
            // The base handler runs first so the move completes, and Location then holds the final
            // position to save.
            if (m.Msg == 0x0232 /*WM_EXITSIZEMOVE*/ && _movable) { base.WndProc(ref m); Overlay.SavePos(Location); return; }
            base.WndProc(ref m);
        }

        private bool _movable;

        public void KeepOnTop()
        {
            // HWND_TOPMOST with NOACTIVATE, NOMOVE, NOSIZE and NOOWNERZORDER re-asserts topmost
            // without moving, resizing or focusing the window.
            SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, 0x0010 | 0x0002 | 0x0001 | 0x0200);
        }

        /// <summary>Posiciona conforme Overlay.Position (fixo ou arrastável — gravado ao soltar).</summary>
        public void Place()
        {
            // Edge clamping and right or bottom anchoring need the real width and height.
            if (_size.IsEmpty) Render();
            var b = Screen.PrimaryScreen.Bounds;
            int m = Theme.S(14);
            string pos = Overlay.Position;
            // A saved point such as "xy:1900,40" on a 1920-wide monitor with a 300-pixel pill
            // clamps x to min(1900, 1620) = 1620 and keeps y at 40.
            if (pos.StartsWith("xy:"))
            {
                var p = pos.Substring(3).Split(',');
                int px, py;
                if (p.Length == 2 && int.TryParse(p[0], out px) && int.TryParse(p[1], out py))
                {
                    // usa o monitor onde foi salvo e trava na borda dele (evita 4K virar 1080p)
                    var s = Screen.FromPoint(new Point(px, py)).Bounds;
                    Location = new Point(Math.Max(s.Left, Math.Min(px, s.Right - _size.Width)),
                                         Math.Max(s.Top, Math.Min(py, s.Bottom - _size.Height)));
                    Render();
                    return;
                }
                // A malformed "xy:" value falls back to the top-left preset.
                pos = "tl";                                    // valor inválido → padrão
            }
            // A position ending in "r" anchors right, "tc" centers, and anything else anchors
            // left, all on the primary screen. Example: width 1920, pill 300, margin 14 gives a
            // right-anchored x of 1606.
            int x = pos.EndsWith("r") ? b.Right - _size.Width - m
                  : pos == "tc" ? b.Left + (b.Width - _size.Width) / 2 : b.Left + m;
            // Bottom presets sit an extra Theme.S(36) above the margin.
            int y = pos.StartsWith("b") ? b.Bottom - _size.Height - m - Theme.S(36) : b.Top + m;
            Location = new Point(x, y);
            Render();
        }

        // ------------------------------------------------
        public void Sample()
        {
            try
            {
                // CPU (delta de GetSystemTimes) + RAM
                long i, k, u;
                Native.GetSystemTimes(out i, out k, out u);
                // Kernel time from GetSystemTimes includes idle time, so busy time is (kernel +
                // user − idle) over (kernel + user). Example: a delta of 1000 with 600 idle gives
                // 40%.
                long di = i - _li, du = (k - _lk) + (u - _lu);
                _li = i; _lk = k; _lu = u;
                // With a zero delta the previous CPU value is kept.
                if (du > 0) _cpu = Math.Max(0, Math.Min(100, (int)Math.Round((du - di) * 100.0 / du)));
                _ram = SysInfo.Memory().LoadPercent;
                // GPU (Windows 10+; no Windows 7 é -1 e não aparece)
                if (_perf != null) { _perf.Sample(); _gpu = _perf.HasGpu ? _perf.GpuPercent() : -1; }

                int pid = GameMode.CurrentPid;
                int fps = -1;
                // FPS is measured when the counter is shown, or during a detected game while
                // Sampling is on; it uses the game pid, or otherwise the foreground pid.
                if (Overlay.ShowFps || (pid != 0 && Overlay.Sampling)) // contador manual (sem jogo aberto) também alimenta o benchmark
                {
                    fps = FpsMeter.Fps(pid != 0 ? pid : GameMode.ForegroundPid());
                }
                // The measured fps still feeds the benchmark even when it is not displayed.
                _fps = Overlay.ShowFps ? fps : -1;    // FPS manual
                _pendingFps = pid != 0;                             // FPS amostrado durante jogo (benchmark)
                _ping = pid != 0 ? GameWatch.Ping : -1;  // latência: só com jogo detectado
                _cpuT = _sensors.CpuTemp();
                _gpuT = _sensors.GpuTemp();
                // Placa / RAM (HWiNFO) — aditivos, não mexem no resto
                {
                    // HWiNFO readings are queried only for enabled cells, and they also supply the
                    // CPU temperature when Sensors had none; their exceptions are ignored so the
                    // other readings survive.
                    bool dm = Overlay.Has("mb"), dr = Overlay.Has("ram");
                    if (dm || dr)
                    {
                        try
                        {
                            if (dm) _mbT = HwSensors.Highlight("placa", true);
                            if (dr) _ramT = HwSensors.Highlight("ram", true);
                            if (_cpuT == null) _cpuT = HwSensors.Highlight("cpu", true);
                        }
                        catch { }
                    }
                }

                // A GPU reading of -1 is recorded as 0 in its history.
                Push(_cpuH, _cpu); Push(_gpuH, Math.Max(0, _gpu)); Push(_ramH, _ram);
                // benchmark automático: só usa amostras com jogo ativo; o estado decide se grava.
                {
                    // The fps value is clamped to 0, so an unmeasured -1 reaches the session and
                    // FpsTest as 0.
                    if (_pendingFps) { var s = GameMode.Current; if (s != null) s.AddFps(Math.Max(0, fps), _cpu, _gpu, _ram, _cpuT, _gpuT); FpsTest.Feed(Math.Max(0, fps)); }
                }
            }
            catch { }
            // Rendering sits outside the try, so the pill still refreshes when sampling failed
            // partway.
            if (Visible) Render();
        }

        /// <summary>
        /// Drops the oldest entries so at most 24 remain.
        /// </summary>
        private static void Push(Queue<int> q, int v)
        {
            q.Enqueue(v);
            while (q.Count > 24) q.Dequeue();
        }

        /// <summary>
        /// Example: 80 °C falls below 85 but reaches 72, so it is shown amber.
        /// </summary>
        private static Color TempColor(double c)
        {
            if (c >= 85) return Color.FromArgb(255, 77, 77);
            if (c >= 72) return Color.FromArgb(255, 194, 26);
            return Color.FromArgb(120, 230, 160);
        }

        // ------------------------------------------------ Pílula de cristal
        private void Render()
        {
            // Skips the work once the form is disposed, since Push needs the window handle.
            if (IsDisposed) return;
            // The bitmap is disposed after Push has copied it into a GDI bitmap.
            using (var bmp = Draw()) Push(bmp);
        }

        private static Color LoadColor(int v, bool forBar)
        {
            // Load of 90 or more is red, 75 or more is amber; otherwise text is white and bars are
            // blue.
            if (v >= 90) return CRed;
            if (v >= 75) return CAmber;                  // alerta a partir de 75
            return forBar ? CBlue : Color.White;
        }

        /// <summary>
        /// Example: 45 fps is at least 30 but under 60, so it is amber.
        /// </summary>
        private static Color FpsColor(int f) { return f >= 60 ? CGreen : (f >= 30 ? CAmber : CRed); }

        /// <summary>
        /// Returns a new bitmap the caller must dispose. Each cell tuple holds the label, the value
        /// text, an optional temperature, a bar percent (-1 for no bar) and the value color.
        /// </summary>
        public Bitmap Draw()
        {
            Zoom c; c.Factor = Overlay.Scale; Fonts(c.Factor);
            var cells = new List<Tuple<string, string, double?, int, Color>>();   // rótulo, valor, temp, barra, cor
            var t = FpsTest.Recent;
            // A running test shows its countdown; otherwise the last result's average is shown, if
            // there is one.
            if (FpsTest.Active) cells.Add(Tuple.Create("TESTE", FpsTest.SecondsLeft + "s", (double?)null, -1, CCyan));
            else if (t != null) cells.Add(Tuple.Create("TESTE", "✓ " + t.Avg, (double?)null, -1, CCyan));
            if (_fps >= 0 && Overlay.Has("fps")) cells.Add(Tuple.Create("FPS", _fps.ToString(), (double?)null, -1, FpsColor(_fps)));
            if (Overlay.Has("ping") && _ping >= 0) cells.Add(Tuple.Create("PING", _ping + "ms", (double?)null, -1, _ping < 60 ? CGreen : (_ping < 120 ? CAmber : CRed)));
            if (Overlay.Has("cpu")) cells.Add(Tuple.Create("CPU", _cpu + "%", _cpuT, _cpu, LoadColor(_cpu, false)));
            // The GPU cell appears when either a load or a temperature exists, with a load of -1
            // shown as 0%.
            if (Overlay.Has("gpu") && (_gpu >= 0 || _gpuT != null)) { int g = Math.Max(0, _gpu); cells.Add(Tuple.Create("GPU", g + "%", _gpuT, g, LoadColor(g, false))); }
            if (Overlay.Has("ram")) cells.Add(Tuple.Create("RAM", _ram + "%", _ramT, _ram, LoadColor(_ram, false)));   // temperatura da RAM (HWiNFO); se ausente sai do rótulo
            if (Overlay.Has("mb") && _mbT != null) cells.Add(Tuple.Create("PLACA", Math.Round(_mbT.Value) + "°", (double?)null, -1, TempColor(_mbT.Value)));
            if (Overlay.Has("hora")) cells.Add(Tuple.Create("HORA", DateTime.Now.ToString("HH:mm"), (double?)null, -1, Color.White));

            int height = Px(48, ref c), pd = Px(14, ref c), sep = Px(18, ref c), icon = Px(22, ref c);
            float pill = PxF(5f, ref c), tempGap = PxF(6f, ref c);
            // rótulos como HWiNFO: caixa somente para a temperatura; cápsulas conforme a própria informação.
            var tw = new List<int>();
            using (var img = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(img))
            {
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                foreach (var cl in cells)
                {
                    // Widths come from widest-case sample text rather than current values, so the
                    // pill does not jitter as numbers change.
                    float vw = g.MeasureString(cl.Item1 == "FPS" ? "999" : (cl.Item1 == "TESTE" ? "✓ 999" : (cl.Item1 == "PING" ? "999ms" : (cl.Item1 == "HORA" ? "00:00" : "100%"))), FValue, PointF.Empty, StringFormat.GenericTypographic).Width;
                    // A present temperature reserves room for the gap, the padded badge and
                    // "100°".
                    if (cl.Item3 != null) vw += tempGap + pill * 2 + g.MeasureString("100°", FTemp, PointF.Empty, StringFormat.GenericTypographic).Width;
                    // A label wider than its value sets the column width.
                    vw = Math.Max(vw, g.MeasureString(cl.Item1, FLabel, PointF.Empty, StringFormat.GenericTypographic).Width);
                    tw.Add((int)Math.Ceiling(vw));
                }
            }
            // Width equals 2·pd + icon + Σw + n·sep, with a separator before each cell and none
            // trailing. Example: pd 14, icon 22, sep 18 and widths 40 and 50 give 176.
            int width = pd + icon + sep;
            foreach (int w in tw) width += w + sep;
            width += pd - sep;
            if (cells.Count == 0) width = pd * 2 + icon;
            _size = new Size(width, height);
            var bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    g.Clear(Color.Transparent);
                    // The half-pixel inset keeps the 1-pixel stroke crisp and inside the bitmap.
                    var rect = new RectangleF(0.5f, 0.5f, width - 1, height - 1);
                    float rr = PxF(14f, ref c);
                    using (var path = Theme.Round(rect, rr))
                    {
                        using (var bg = new LinearGradientBrush(rect, Color.FromArgb(232, 16, 19, 30), Color.FromArgb(232, 6, 8, 14), LinearGradientMode.Vertical))
                            g.FillPath(bg, path);
                        // Movable mode is signaled by a dashed cyan 2-pixel border.
                        using (var pen = new Pen(_movable ? CCyan : Color.FromArgb(40, 255, 255, 255), _movable ? 2f : 1f))
                        {
                            if (_movable) pen.DashPattern = new[] { 4f, 3f };
                            g.DrawPath(pen, path);
                        }
                    }
                    // Faint highlight along the top edge, kept between the rounded corners.
                    using (var brite = new Pen(Color.FromArgb(28, 255, 255, 255), 1f))
                        g.DrawLine(brite, rr, 1.5f, width - rr, 1.5f);
                    float cx = pd;
                    var mk = _mark ?? (_mark = Assets.Mark);
                    if (mk != null) g.DrawImage(mk, new RectangleF(cx, (height - icon) / 2f, icon, icon));
                    cx += icon + sep;
                    float lblY = PxF(7f, ref c), valY = PxF(17f, ref c), strip = PxF(3f, ref c), stripY = height - PxF(9f, ref c);
                    int ci = 0;
                    foreach (var cl in cells)
                    {
                        float w = tw[ci];
                        // Divider drawn midway in the gap before each cell, including the gap
                        // after the icon.
                        using (var pen = new Pen(Color.FromArgb(26, 255, 255, 255), 1f)) g.DrawLine(pen, cx - sep / 2f, Px(12, ref c), cx - sep / 2f, height - Px(12, ref c));
                        using (var lb = new SolidBrush(Color.FromArgb(150, 176, 188, 220))) g.DrawString(cl.Item1, FLabel, lb, cx - 1, lblY, StringFormat.GenericTypographic);
                        using (var vb = new SolidBrush(cl.Item5)) g.DrawString(cl.Item2, FValue, vb, cx - 1, valY, StringFormat.GenericTypographic);

                        if (cl.Item3 != null)   // temperatura como HWiNFO: informação, não alerta visual fora do alvo
                        {
                            float vcW = g.MeasureString(cl.Item2, FValue, PointF.Empty, StringFormat.GenericTypographic).Width;
                            string tv = Math.Round(cl.Item3.Value).ToString() + "\u00B0";
                            var ts = g.MeasureString(tv, FTemp, PointF.Empty, StringFormat.GenericTypographic);
                            Color tcC = TempColor(cl.Item3.Value);
                            // The badge follows the actual value width, not the reserved width.
                            var tb = new RectangleF(cx + vcW + tempGap, valY + PxF(1f, ref c), ts.Width + pill * 2, ts.Height + PxF(2f, ref c));
                            using (var path = Theme.Round(tb, tb.Height / 2f))
                            using (var fill = new SolidBrush(Color.FromArgb(42, tcC))) g.FillPath(fill, path);
                            using (var tbru = new SolidBrush(tcC)) g.DrawString(tv, FTemp, tbru, tb.X + pill, tb.Y + PxF(1f, ref c), StringFormat.GenericTypographic);
                        }

                        if (cl.Item4 >= 0)
                        {
                            using (var path = Theme.Round(new RectangleF(cx, stripY, w, strip), strip / 2f))
                            using (var track = new SolidBrush(Color.FromArgb(30, 255, 255, 255))) g.FillPath(track, path);
                            // Fill is proportional and capped at 100, with a minimum of one strip
                            // height so the rounded end stays visible at 0%. Example: width 60 at
                            // 40% fills 24.
                            float fw = Math.Max(strip, w * Math.Min(100, cl.Item4) / 100f);
                            using (var path = Theme.Round(new RectangleF(cx, stripY, fw, strip), strip / 2f))
                            using (var fill = new SolidBrush(LoadColor(cl.Item4, true))) g.FillPath(fill, path);
                        }
                        cx += w + sep; ci++;
                    }
                }
            }
            return bmp;
        }

        /// <summary>Preenche valores falsos (calibração) de CPU/GPU/RAM/temperatura como o overlay real.</summary>
        public void Fake(int cpu, int gpu, int ram, double? ct, double? gt, int fps = -1, int ping = -1) { _fps = fps; _ping = ping; _cpu = cpu; _gpu = gpu; _ram = ram; _cpuT = ct; _gpuT = gt; var rn = new Random(3); for (int i = 0; i < 24; i++) { Push(_cpuH, Math.Max(0, Math.Min(100, cpu + rn.Next(-18, 18)))); Push(_gpuH, Math.Max(0, Math.Min(100, gpu + rn.Next(-12, 12)))); Push(_ramH, ram + rn.Next(-2, 2)); } }

        private void Push(Bitmap bmp)
        {
            // Screen DC, memory DC and the selected HBITMAP feed one UpdateLayeredWindow call that
            // sets position, size and pixels together.
            var hScreen = GetDC(IntPtr.Zero);
            var memDc = CreateCompatibleDC(hScreen);
            IntPtr hBmp = IntPtr.Zero, hOld = IntPtr.Zero;
            try
            {
                hBmp = bmp.GetHbitmap(Color.FromArgb(0));
                hOld = SelectObject(memDc, hBmp);
                var size = bmp.Size;
                var zero = new Point(0, 0);
                var pos = Location;
                // Constant alpha scales Overlay.Opacity from 0–100 to 0–255; for example, 80
                // becomes 204. Format 1 uses the bitmap's per-pixel alpha.
                var blend = new BLENDFUNCTION { Op = 0, Flags = 0, Alpha = (byte)(Overlay.Opacity * 255 / 100), Format = 1 };
                UpdateLayeredWindow(Handle, hScreen, ref pos, ref size, memDc, ref zero, 0, ref blend, 2 /*ULW_ALPHA*/);
            }
            finally
            {
                // The original object is restored before the bitmap is deleted, and both DCs are
                // released even if the update throws.
                if (hOld != IntPtr.Zero) SelectObject(memDc, hOld);
                if (hBmp != IntPtr.Zero) DeleteObject(hBmp);
                DeleteDC(memDc);
                ReleaseDC(IntPtr.Zero, hScreen);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The sensor helpers are released only on an explicit dispose.
            if (disposing) { _sensors.Dispose(); if (_perf != null) _perf.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
