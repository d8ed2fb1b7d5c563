using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Cylelix.Core;

namespace Cylelix.UI
{
    // Gerência do overlay de FPS: configuração (overlay.on, overlay.modo "auto"/"sempre")
    // + ciclo. Ctrl+Shift+O alterna visível/oculto.
    public static class Overlay
    {
        static OverlayWindow _win;
        static HotkeyWindow _hk;
        static Timer _timer;
        static bool _forced;
        static IntPtr _self;

        [DllImport("shell32.dll")] static extern int SHQueryUserNotificationState(out int state);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] static extern IntPtr GetShellWindow();
        [DllImport("user32.dll")] static extern IntPtr GetDesktopWindow();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder s, int n);

        public static bool Enabled
        {
            get { return Settings.Get("overlay.on", "0") == "1"; }
            // Turning the overlay off also clears the forced flag, so a later enable follows the
            // mode and fullscreen rules again.
            set { Settings.Set("overlay.on", value ? "1" : "0"); if (!value) _forced = false; Refresh(); }
        }
        public static string Mode
        {
            get { return Settings.Get("overlay.modo", "auto"); }
            // Any value other than "sempre" is stored as "auto".
            set { Settings.Set("overlay.modo", value == "sempre" ? "sempre" : "auto"); Refresh(); }
        }
        public static string Position
        {
            get { return Settings.Get("overlay.pos", "tl"); }
            set { Settings.Set("overlay.pos", value); if (_win != null) _win.Place(); }
        }

        public static void Init(Form owner)
        {
            // Repeated calls do nothing once the timer exists. The one-second timer drives Tick,
            // and setters call it in between.
            if (_timer != null) return;
            try
            {
                _self = owner.Handle;
                _hk = new HotkeyWindow();
                _timer = new Timer();
                _timer.Interval = 1000;
                _timer.Tick += delegate { Tick(); };
                _timer.Start();
            }
            catch (Exception ex) { Log.Warn("Overlay: " + ex.Message); }
        }
        // Alterna visível/oculto (atalho Ctrl+Shift+O).
        public static void Toggle()
        {
            // When showing, the forced flag makes Tick display the panel in "auto" mode even
            // without a fullscreen foreground window.
            if (Enabled && _win != null && _win.Visible) { _forced = false; Enabled = false; }
            else { _forced = true; Enabled = true; }
        }
        // FPS ligado/desligado — faz parte dos itens (tecla "fps" em overlay.itens).
        public static bool ShowFps
        {
            get { return Has("fps"); }
            // The legacy overlay.fps key is still written, but Items reads it only while
            // overlay.itens is absent.
            set { SetItem("fps", value); Settings.Set("overlay.fps", value ? "1" : "0"); if (!value) FpsMeter.Stop(); }
        }
        // Itens exibidos, na ordem.
        public static readonly string[] AllItems = new string[] { "fps", "ping", "cpu", "gpu", "ram", "mb", "hora" };
        public static string Items
        {
            get
            {
                string v = Settings.Get("overlay.itens", null);
                if (v == null)
                {
                    // padrão: migra o antigo overlay.fps (liga/desliga só do FPS)
                    v = (Settings.Get("overlay.fps", "1") == "1" ? "fps," : "") + "ping,cpu,gpu,ram";
                }
                return v;
            }
            set
            {
                // Only known keys are kept, in AllItems order and without duplicates:
                // "ram,fps,fps,xx" is stored as "fps,ram".
                Settings.Set("overlay.itens", string.Join(",",
                    System.Linq.Enumerable.Where(AllItems, delegate(string k) { return ("," + value + ",").Contains("," + k + ","); })));
                Refresh();
            }
        }
        public static bool Has(string k)
        {
            return ("," + Items + ",").Contains("," + k + ",");
        }
        static void SetItem(string k, bool on)
        {
            // Appending a key that is already present is harmless, because the Items setter drops
            // duplicates.
            Items = on ? Items + "," + k : string.Join(",",
                System.Linq.Enumerable.Where(Items.Split(','), delegate(string x) { return x != k; }));
        }
        public static string Size
        {
            get { return Settings.Get("overlay.tam", "m"); }
            set { Settings.Set("overlay.tam", (value == "p" || value == "g") ? value : "m"); if (_win != null && !_win.IsDisposed) _win.Place(); }
        }
        // Transparência: 40–100 (%).
        public static int Opacity
        {
            // Stored values are clamped: "150" reads as 100, "10" as 40, and unparseable text as
            // 100.
            get { int v; return int.TryParse(Settings.Get("overlay.opac", "100"), out v) ? Math.Max(40, Math.Min(100, v)) : 100; }
            set { Settings.Set("overlay.opac", Math.Max(40, Math.Min(100, value)).ToString()); Refresh(); }
        }
        // Multiplicador de escala por tamanho.
        public static float Scale
        {
            get { return Size == "p" ? 0.85f : Size == "g" ? 1.25f : 1f; }
        }

        public static bool Moving { get; private set; }
        public static void Move(bool on)
        {
            Moving = on;
            // Modo edição NÃO depende do toggle ligado: em edição, GARANTE que o
            // painel apareça; ao concluir, o ciclo normal decide.
            if (on && !Enabled) Settings.Set("overlay.on", "1");
            if (_win != null && !_win.IsDisposed) _win.SetMovable(on);
            Refresh();
            // The first SetMovable reaches only a window that existed before Refresh, and this
            // call also covers one that Refresh just created.
            if (on && _win != null && !_win.IsDisposed) _win.SetMovable(true);
        }
        internal static void SavePos(Point p)
        {
            // Posição livre: salva em coordenadas absolutas (multi-monitor honesto).
            Settings.Set("overlay.pos", "xy:" + p.X + "," + p.Y);
        }
        // Exclusivo = jogo em tela cheia EXCLUSIVA de verdade. Não existe API pública
        // documentada para isso: SHQueryUserNotificationState dá QUNS_BUSY (3) em tela
        // cheia exclusiva — mas também é AutoMaximize de app do Steam, Alt+Tab e slideshow
        // do Windows. Por isso usamos SÓ como desempate dentro da sessão de jogo (GameMode).
        public static bool ExclusiveFullscreen()
        {
            // The state is trusted only when the call returns 0. Any exception, including a failed
            // native call, counts as not exclusive.
            try { int s; return SHQueryUserNotificationState(out s) == 0 && s == 3; }
            catch { return false; }
        }

        // Coleta em background (sensores/ping/XMP/FPS) é INDEPENDENTE do overlay ser
        // exibido: há interruptor próprio ("partida.medir").
        public static bool Sampling
        {
            get { return Settings.Get("partida.medir", "1") == "1"; }
            set { Settings.Set("partida.medir", value ? "1" : "0"); }
        }
        public static void Shutdown() { try { FpsMeter.Stop(); } catch { } }
        public static bool Visible { get { return _win != null && !_win.IsDisposed && _win.Visible; } }

        static void Refresh()
        {
            try { Tick(); } catch { }
        }
        static void Tick()
        {
            try
            {
                int pid = GameMode.CurrentPid;
                bool sessao = pid != 0 && GameMode.ForegroundPid() == pid;
                // The exclusive flag is set at most once per session, and only while the session's
                // own process is in the foreground.
                if (sessao && GameMode.Current != null && !GameMode.Current.Exclusive && ExclusiveFullscreen())
                {
                    GameMode.Current.Exclusive = true;
                    Log.Info("Overlay: jogo em tela cheia exclusiva");
                }
                // Edit mode shows the panel even when the overlay is disabled. Otherwise it must be
                // enabled and either forced, in "sempre" mode, over a fullscreen foreground window
                // or over the game session's own process.
                bool mostrar = Moving || (Enabled && (_forced || Mode == "sempre" || ForegroundIsFullscreen() || sessao));
                if (mostrar)
                {
                    if (_win == null || _win.IsDisposed) _win = new OverlayWindow();
                    _win.Sample();
                    // Mostra SEM ativar o overlay.
                    if (!_win.Visible) { _win.Place(); _win.ShowNoActivate(); if (Moving) _win.SetMovable(true); }
                    _win.KeepOnTop();
                    if (ShowFps || (pid != 0 && Sampling)) FpsMeter.Start();
                }
                else
                {
                    if (_win != null && _win.Visible) _win.Hide();
                    // Painel fechado NÃO pode matar a sampling de jogo: ping/temperatura/
                    // XMP/FPS precisam seguir dentro da sessão.
                    if (pid != 0 && Sampling)
                    {
                        // During a session with sampling on, the window is still created and
                        // updated while hidden.
                        if (_win == null || _win.IsDisposed) _win = new OverlayWindow();
                        _win.Sample();
                        FpsMeter.Start();
                    }
                    else if (FpsMeter.Running) FpsMeter.Stop();
                }
            }
            catch (Exception ex) { Log.Warn("Overlay: " + ex.Message); }
        }

        // Tela cheia heurística para apps de janela: ignora shell/desktop/barra de tarefas
        // e o próprio app; a comparação usa o MONITOR da janela (multi-monitor).
        static bool ForegroundIsFullscreen()
        {
            IntPtr fg = GetForegroundWindow();
            if (fg == IntPtr.Zero) return false;
            if (fg == GetShellWindow() || fg == GetDesktopWindow() || fg == _self) return false;
            if (_win != null && fg == _win.Handle) return false;
            StringBuilder cls = new StringBuilder(64);
            // Class names longer than the buffer are truncated. This does not affect the
            // comparison with the short shell class names below.
            GetClassName(fg, cls, 64);
            string c = cls.ToString();
            if (c == "WorkerW" || c == "Progman" || c == "Shell_TrayWnd") return false;
            RECT r;
            if (!GetWindowRect(fg, out r)) return false;
            Rectangle m = Screen.FromHandle(fg).Bounds;
            // The window only has to cover its own monitor's bounds, so windows larger than the
            // monitor also count as fullscreen.
            return r.L <= m.Left && r.T <= m.Top && r.R >= m.Right && r.B >= m.Bottom;
        }

        private struct RECT { public int L, T, R, B; }

        // Atalho global NESTE processo.
        sealed class HotkeyWindow : NativeWindow
        {
            [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);
            const int Id = 20054;       // overlay: Ctrl+Shift+O
            const int IdTest = 20055;   // teste de FPS: Ctrl+Shift+T
            const uint MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, MOD_NOREPEAT = 0x4000;
            public HotkeyWindow()
            {
                CreateHandle(new CreateParams());
                // NoRepeat: segurar a tecla não repete o atalho.
                if (!RegisterHotKey(Handle, Id, MOD_CONTROL | MOD_SHIFT | MOD_NOREPEAT, (uint)Keys.O))
                    Log.Warn("Overlay: o atalho Ctrl+Shift+O já está em uso por outro programa.");
                if (!RegisterHotKey(Handle, IdTest, MOD_CONTROL | MOD_SHIFT | MOD_NOREPEAT, (uint)Keys.T))
                    Log.Warn("Teste de FPS: o atalho Ctrl+Shift+T já está em uso por outro programa.");
            }
            protected override void WndProc(ref Message m)
            {
                // 0x0312 is WM_HOTKEY, and WParam carries the id passed to RegisterHotKey.
                if (m.Msg == 0x0312 && (int)m.WParam == Id)
                {
                    try { Overlay.Toggle(); } catch { }
                    return;
                }
                if (m.Msg == 0x0312 && (int)m.WParam == IdTest)
                {
                    // Refresh runs right away so the overlay reflects the test state without
                    // waiting for the next timer tick.
                    try { Log.Info("Ctrl+Shift+T: teste de FPS " + FpsTest.Toggle()); Refresh(); } catch { }
                    return;
                }
                base.WndProc(ref m);
            }
        }
    }
}
