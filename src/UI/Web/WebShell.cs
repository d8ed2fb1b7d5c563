using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Cylelix.Core;
using Cylelix.UI.Pages;
using Timer = System.Windows.Forms.Timer;
namespace Cylelix.UI.Web
{
    /// <summary>
    /// A página nova (WebView2), em que JS troca comando com o programa por JSON.
    /// </summary>
    public class WebShell : UserControl
    {
        /// <summary>
        /// Fake origin every asset is served from. The resource filter, the navigation check and
        /// the start URL all build on it, so they must change together.
        /// </summary>
        private const string HostName = "app.cylelix";

        private readonly MainForm _main;
        private readonly WebBridge _bridge;
        private WebView2 _wv;
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so large command results are not rejected by the
        /// serializer's default size limit.
        /// </summary>
        private static readonly JavaScriptSerializer Json =
            new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Fires once a second; PushLive thins this per page, so readings go out every 1, 2 or 5
        /// seconds.
        /// </summary>
        private readonly Timer _live = new Timer { Interval = 1000 };
        private Perf _perf;
        /// <summary>
        /// Set from outside to tell PushLive which screen is open. Volatile so the timer sees the
        /// latest value. Null or empty counts as the Painel page.
        /// </summary>
        public static volatile string Page;
        private int _tick;
        /// <summary>
        /// Stays null until a call actually reaches the WebView, so the first real visibility event
        /// always applies a memory level.
        /// </summary>
        private bool? _bg;               // a nossa visão da renderização (bg D3)
        /// <summary>
        /// Dialog answers keyed by dialog id. Answer fills them and Dialog removes each one after
        /// reading it.
        /// </summary>
        private readonly Dictionary<int, bool> _answers = new Dictionary<int, bool>();
        private int _dlgSeq;

        public bool Ready { get; private set; }

        public WebShell(MainForm main)
        {
            _main = main;
            _bridge = new WebBridge(main, this);
            BackColor = Color.Black;
            Dock = DockStyle.None;
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            _live.Tick += (s, e) => PushLive();
            // bg D3: render suspenso sem alvo real (minimizado OU escondido).
            _main.Resize += (s, e) => Background();
            // Both resizing and showing or hiding can move the window into or out of the
            // background, so both re-evaluate it.
            _main.VisibleChanged += (s, e) => Background();
        }

        /// <summary>
        /// bg D3: o usuário pode minimizar a janela sem fechar o programa;
        /// não cabe pagar render de frame escondido. Wrapper barato: um bool,
        /// uma chamada, uns microssegundos por evento de janela.
        /// </summary>
        private void Background()
        {
            try
            {
                bool bg = !_main.Visible || _main.WindowState == FormWindowState.Minimized;
                // When the WebView is not created yet, _bg is left as it was, so the next window
                // event tries again.
                if (_bg == bg || _wv?.CoreWebView2 == null) return;
                _bg = bg;
                _wv.CoreWebView2.MemoryUsageTargetLevel = bg
                    ? CoreWebView2MemoryUsageTargetLevel.Low
                    : CoreWebView2MemoryUsageTargetLevel.Normal;
            }
            catch { }
        }

        /// <summary>Inicia o WebView2. Se não der (sem runtime, JS desligado), o Program cai no visual clássico.</summary>
        public async Task<bool> Start()
        {
            try
            {
                // The loader folder has to be set before any other CoreWebView2Environment call,
                // including the version check below.
                CoreWebView2Environment.SetLoaderDllFolderPath(WebAssets.PrepareLoader());
                string ver = null;
                // A null or empty version means no runtime is installed. This returns before any
                // control is added.
                try { ver = CoreWebView2Environment.GetAvailableBrowserVersionString(null); } catch { }
                if (string.IsNullOrEmpty(ver))
                {
                    Log.Warn("WebView2 não instalado: usando o visual clássico.");
                    return false;
                }

                _wv = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };
                Controls.Add(_wv);

                var env = await CoreWebView2Environment.CreateAsync(null, WebAssets.UserDataFolder);
                await _wv.EnsureCoreWebView2Async(env);
                var core = _wv.CoreWebView2;
                var s = core.Settings;
                // Turns off browser chrome and shortcuts so the page acts as an app surface, not a
                // browser tab.
                s.AreDevToolsEnabled = false;
                s.AreDefaultContextMenusEnabled = false;
                s.IsStatusBarEnabled = false;
                s.IsZoomControlEnabled = false;
                s.AreBrowserAcceleratorKeysEnabled = false;
                s.IsGeneralAutofillEnabled = false;
                s.IsPasswordAutosaveEnabled = false;

                // Entrega do app inteiro: tudo sai de uma origem fake, em memória.
                core.AddWebResourceRequestedFilter("https://" + HostName + "/*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += (s2, e) =>
                {
                    try
                    {
                        // Only the path picks the asset; the query string and fragment are
                        // ignored.
                        string path = new Uri(e.Request.Uri).AbsolutePath;
                        var stream = WebAssets.Open(path);
                        // A missing asset gets a 404. no-store keeps the WebView from caching the
                        // embedded files between runs.
                        e.Response = stream == null
                            ? env.CreateWebResourceResponse(null, 404, "Not Found", "")
                            : env.CreateWebResourceResponse(stream, 200, "OK", "Content-Type: " + WebAssets.Mime(path) + "\r\nCache-Control: no-store");
                    }
                    catch (Exception ex) { Log.Warn("Interface: " + ex.Message); }
                };

                core.NavigationStarting += (s2, e) =>
                {
                    // In-app URLs pass. Everything else is cancelled, and only https links go to
                    // the external opener.
                    if (e.Uri.StartsWith("https://" + HostName + "/", StringComparison.OrdinalIgnoreCase)) return;
                    e.Cancel = true; // link externo nunca navega dentro do app
                    if (e.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        Pages.LicensePage.OpenUrl(e.Uri);
                };
                core.NewWindowRequested += (s2, e) =>
                {
                    // Always handled, so no popup window ever opens inside the app.
                    e.Handled = true;
                    if (e.Uri.StartsWith("https://")) Pages.LicensePage.OpenUrl(e.Uri);
                };
                // The task is not awaited; HandleMsg catches its own errors and reports them back
                // to the page.
                core.WebMessageReceived += (s2, e) => HandleMsg(e.WebMessageAsJson);
                core.ProcessFailed += (s2, e) =>
                {
                    Log.Warn("WebView2 falhou: " + e.ProcessFailedKind);
                    // Deferred with BeginInvoke so the fallback runs after this handler returns,
                    // not inside the WebView callback.
                    BeginInvoke((Action)(() => _main.WebFailed()));
                };

                core.Navigate("https://" + HostName + "/index.html");

                // Se a interface não responder em 12 s, volta pro visual clássico.
                var guard = new Timer { Interval = 12000 };
                guard.Tick += (s2, e) =>
                {
                    guard.Stop();
                    guard.Dispose();
                    if (!_bridge.Started)
                    {
                        Log.Warn("Interface nova não respondeu: visual clássico.");
                        _main.WebFailed();
                    }
                };
                guard.Start();
                // Best effort. On failure _perf stays null, and PushLive then sends no GPU value
                // and reports disk as 0.
                try { _perf = new Perf(); SysInfo.CpuPercent(); } catch { }
                _live.Start();

                // Set as soon as navigation starts, before the page answers; the 12 s guard covers
                // that gap.
                Ready = true;
                Log.Info("Visual novo ativo (WebView2 " + ver + ")");
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("Visual novo indisponível: " + ex.Message);
                return false;
            }
        }

        private async Task HandleMsg(string json)
        {
            // Declared outside the try so error replies still echo the request id. A message
            // without an id echoes null.
            object id = null;
            try
            {
                var m = Json.Deserialize<Dictionary<string, object>>(json);
                id = m.ContainsKey("id") ? m["id"] : null;
                string cmd = m.ContainsKey("cmd") ? m["cmd"] as string : null;
                // Missing or non-object args become an empty dictionary, so commands never get
                // null.
                var args = (m.ContainsKey("args") ? m["args"] as Dictionary<string, object> : null)
                           ?? new Dictionary<string, object>();
                var data = await _bridge.Run(cmd, args);
                Post(new Dictionary<string, object> { ["id"] = id, ["ok"] = true, ["data"] = data });
            }
            catch (Exception ex)
            {
                // Cancelar um Work não é erro, é decisão do usuário.
                if (!(ex is OperationCanceledException)) Log.Warn("Comando da interface: " + ex.Message);
                // A cancelled command replies with ok true and data.cancelled set. Any other
                // failure replies with ok false and the exception message.
                Post(new Dictionary<string, object>
                {
                    ["id"] = id,
                    ["ok"] = ex is OperationCanceledException,
                    ["error"] = ex.Message,
                    ["data"] = new Dictionary<string, object> { ["cancelled"] = true }
                });
            }
        }

        private void Post(object o)
        {
            try
            {
                // Messages sent before the WebView exists or after it is gone are dropped.
                if (_wv?.CoreWebView2 != null) _wv.CoreWebView2.PostWebMessageAsJson(Json.Serialize(o));
            }
            catch { }
        }

        /// <summary>Empurra um evento pra interface.</summary>
        public void Emit(string ev, object data)
        {
            Post(new Dictionary<string, object> { ["event"] = ev, ["data"] = data });
        }

        public bool Started { get { return _bridge.Started; } }

        /// <summary>Pergunta bloqueante na thread de UI: o lado JS resolve a Promise e traz a resposta, daí o DoEvents no laço.</summary>
        public DialogResult Dialog(string title, string text, string ok, string cancel, bool danger)
        {
            // Ids only increase, so a late answer to an earlier dialog cannot satisfy a newer one.
            int id = ++_dlgSeq;
            Emit("dialog", new Dictionary<string, object>
            {
                ["id"] = id, ["title"] = title, ["text"] = text, ["ok"] = ok, ["cancel"] = cancel, ["danger"] = danger
            });
            int start = Environment.TickCount;
            while (!_answers.ContainsKey(id))
            {
                // Fechou ou o WebView caiu: encerra limpo, nunca trava o app fechando.
                if (IsDisposed || _main.IsDisposed || _wv?.CoreWebView2 == null)
                    return DialogResult.Cancel;
                // Rede de segurança: 15s sem resposta e a página não está viva = diálogo órfão: não prende o app.
                if (Environment.TickCount - start > 15000 && !_bridge.Alive(start))
                {
                    Log.Warn("Aviso sem resposta da interface.");
                    return DialogResult.Cancel;
                }
                // DoEvents lets the web message that calls Answer arrive, and other UI events can
                // run meanwhile. The 10 ms sleep keeps the loop from spinning a core.
                Application.DoEvents();
                Thread.Sleep(10);
            }

            bool v = _answers[id]; _answers.Remove(id);
            return v ? DialogResult.OK : DialogResult.Cancel;
        }

        public void Answer(int id, bool ok) { _answers[id] = ok; }

        /// <summary>Leva a interface pra uma página.</summary>
        public void Goto(string page)
        {
            Emit("goto", new Dictionary<string, object> { ["page"] = page });
        }

        private void PushLive()
        {
            // bg D3: janela minimizada/escondida não gasta leitura nem empurra ao vivo.
            if (!Visible || _main.WindowState == FormWindowState.Minimized || !_main.Visible) return;
            // Counts only visible cycles, so the 2- and 5-cycle spacing is in visible seconds.
            _tick++;
            // No Painel mede a cada ciclo (de 2 em 2 no modo leve); nas outras telas, a cada 5 ciclos.
            string p = Page;
            bool painel = string.IsNullOrEmpty(p) || p == "Painel";
            // Example: off Painel only ticks 5, 10, 15... push, once every 5 s. On Painel in lite
            // mode only even ticks push, every 2 s.
            if (!painel && _tick % 5 != 0) return;
            if (painel && _tick % 2 != 0 && WebBridge.LiteOn) return;
            try
            {
                // Sampled once before the GPU and disk reads so both come from the same sample.
                _perf?.Sample();                  // um chamado do Windows pelo ciclo inteiro
                int cpu = SysInfo.CpuPercent();
                // Memory figures are in MB and are shown as GB with one decimal in the current
                // culture. Example: 12288 MB becomes "12.0 GB".
                MemInfo mi = SysInfo.Memory();
                object gpu = null;
                // gpu stays null when there is no GPU counter, so the page can tell "no GPU" apart
                // from 0%.
                if (_perf != null && _perf.HasGpu) gpu = _perf.GpuPercent();
                // Só dados: aqui a interface desenha.
                Emit("live", new Dictionary<string, object>
                {
                    ["cpu"] = cpu,
                    ["gpu"] = gpu,
                    ["ram"] = mi.LoadPercent,
                    ["disk"] = _perf?.DiskPercent() ?? 0,
                    ["ramUsed"] = string.Format("{0:0.0} GB", mi.UsedMb / 1024.0),
                    ["ramFree"] = string.Format("{0:0.0} GB", (mi.TotalMb - mi.UsedMb) / 1024.0),
                    ["ramTotal"] = string.Format("{0:0.0} GB", mi.TotalMb / 1024.0)
                });
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is disposed before the perf counters and the WebView it reads from.
                _live.Dispose();
                _perf?.Dispose();
                _wv?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
