using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Cylelix.UI.Web
{
    /// <summary>
    /// Arquivos da interface web embutidos no .exe (recursos "web/…") e o carregador nativo do
    /// WebView2 (recursos "webview2/&lt;arquitetura&gt;/WebView2Loader.dll").
    /// </summary>
    public static class WebAssets
    {
        static readonly Assembly Me = typeof(WebAssets).Assembly;
        // Resource names use "/" whatever the machine that built them wrote.
        static readonly ILookup<string, string> Names = Me.GetManifestResourceNames().ToLookup(n => n.Replace('\\', '/'), StringComparer.OrdinalIgnoreCase);

        /// <summary>Perfil do WebView2 por usuário: a pasta de dados do app é só leitura para quem não é administrador.</summary>
        public static string UserDataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxsaLio", "WebView2"); }
        }

        /// <summary>Extrai o WebView2Loader.dll da arquitetura do processo e devolve a pasta dele.</summary>
        public static string PrepareLoader()
        {
            // Without the page there is nothing to show: failing here keeps the classic look at once.
            if (Open("/") == null) throw new InvalidOperationException("Interface web ausente.");
            string rid = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64" : Environment.Is64BitProcess ? "win-x64" : "win-x86";
            string dir = Path.Combine(Path.GetDirectoryName(UserDataFolder), "loader", rid);
            string dll = Path.Combine(dir, "WebView2Loader.dll");
            using (var s = Resource("webview2/" + rid + "/WebView2Loader.dll") ?? throw new FileNotFoundException("WebView2Loader.dll não embutido."))
            {
                // An identical copy from an earlier run is kept (it may be loaded by another window).
                if (File.Exists(dll) && new FileInfo(dll).Length == s.Length) return dir;
                Directory.CreateDirectory(dir);
                using (var f = File.Create(dll)) s.CopyTo(f);
            }
            return dir;
        }

        /// <summary>Caminho da URL ("/index.html") → arquivo embutido, ou null (404).</summary>
        public static Stream Open(string path)
        {
            string p = Uri.UnescapeDataString(path ?? "").TrimStart('/');
            if (p == "") p = "index.html";
            if (p.Contains("..")) return null;
            return Resource("web/" + p);
        }

        static Stream Resource(string name)
        {
            string real = Names[name].FirstOrDefault();
            return real == null ? null : Me.GetManifestResourceStream(real);
        }

        public static string Mime(string path)
        {
            switch (Path.GetExtension(path ?? "").TrimStart('.').ToLowerInvariant())
            {
                case "": case "html": return "text/html; charset=utf-8";
                case "js": case "mjs": return "text/javascript; charset=utf-8";
                case "css": return "text/css; charset=utf-8";
                case "json": return "application/json";
                case "svg": return "image/svg+xml";
                case "png": return "image/png";
                case "jpg": return "image/jpeg";
                case "webp": return "image/webp";
                case "gif": return "image/gif";
                case "ico": return "image/x-icon";
                case "woff2": return "font/woff2";
                default: return "application/octet-stream";
            }
        }
    }
}
