/*
 * Talks to the license server over HTTPS with hand-built JSON bodies and regex field extraction,
 * turning replies into license keys, cached settings and installed updates. Activate, StartTrial
 * and Redeem post the machine id and return a key or throw a user-facing message. TryRenew reuses
 * Activate with the saved e-mail and keeps the new key only if it verifies. Ping caches the
 * notice, buy link, NPS request and block flag in Settings, and BuyUrl, AskNps, NoticeJson,
 * Blocked and ApplyBlock read them back without the network. CheckUpdate finds a newer version,
 * and DownloadAndInstall checks its hash and signature before a helper script replaces the running
 * executable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Cylelix.Core {
    /// <summary>
    /// Servidor de licenças online: ativação por e-mail, NPS, aviso, bloqueio e atualização automática.
    /// Offline nunca piora: sem configuração ou sem internet, o app segue como sempre foi.
    /// </summary>
    public static class Online {
        /// <summary>
        /// Adds TLS 1.2 to the process-wide protocol set so every later HTTPS request can negotiate
        /// it; a failure is swallowed so the type still initializes.
        /// </summary>
        static Online() { try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { } }

        /// <summary>
        /// Endereço do servidor de licenças. IXSALIO_SERVER (variável de ambiente, nunca exportada
        /// num backup de configurações) aponta para outro servidor, como um desta máquina.
        /// </summary>
        public static string Server
        {
            // The variable is read on every access, so changing it affects the next call; a
            // non-blank value is trimmed and wins over Brand.LicenseServer.
            get { string s = Environment.GetEnvironmentVariable("IXSALIO_SERVER"); return string.IsNullOrWhiteSpace(s) ? Brand.LicenseServer : s.Trim(); }
        }

        /// <summary>
        /// Endereço fixo da internet que um teste de rede mede. IXSALIO_PROBE (variável de ambiente,
        /// ex.: 127.0.0.1) troca cada um por esta máquina, e uma URL (o teste de velocidade) pelo
        /// mesmo caminho no <see cref="Server"/>.
        /// </summary>
        public static string Probe(string target)
        {
            string p = Environment.GetEnvironmentVariable("IXSALIO_PROBE");
            if (string.IsNullOrWhiteSpace(p)) return target;
            return target.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? Server.TrimEnd('/') + new Uri(target).PathAndQuery : p.Trim();
        }

        /// <summary>
        /// Always true because the base address falls back to a fixed non-blank string. Every
        /// network entry point checks this first.
        /// </summary>
        public static bool Configured { get { return !string.IsNullOrWhiteSpace(Server); } }

        /// <summary>
        /// TrimEnd avoids a double slash, since every path passed here starts with '/'.
        /// </summary>
        private static string Url(string path) { return Server.TrimEnd('/') + path; }

        // ----- HTTP -----
        private static string Request(string method, string url, string jsonBody, int timeoutMs = 15000) {
            // The HTTPS check runs before any connection is opened.
            Security.RequireHttps(url);
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method; req.Timeout = timeoutMs; req.UserAgent = "IxsaLio/3.3.2";
            if (jsonBody != null) {
                var bytes = Encoding.UTF8.GetBytes(jsonBody);
                req.ContentType = "application/json"; req.ContentLength = bytes.Length;
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            // An HTTP error status that carries a body returns that body, so callers read its
            // "error" field; failures with no response, such as timeouts, still throw.
            try {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
            } catch (WebException ex) when (ex.Response != null) {
                // o servidor responde JSON mesmo em erro (ex.: chave inválida)
                using (var r = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
            }
        }

        /// <summary>
        /// Backslashes are escaped before quotes so the added backslashes are not doubled again;
        /// line breaks become spaces.
        /// </summary>
        private static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " "); }

        public static string JsonField(string json, string field) {
            // Takes the first "field": "text" pair anywhere in the reply, allowing escaped
            // characters inside the quotes, and unescapes it. Numbers, booleans, objects or a null
            // reply give null. The field name goes into the pattern as is, so callers pass plain
            // identifiers.
            var m = Regex.Match(json ?? "", "\"" + field + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
        }

        private static string EmailPath { get { return Path.Combine(Brand.DataDir, "licenca.email"); } }
        /// <summary>
        /// Written by Activate after a successful activation; TryRenew treats an empty value as no
        /// saved e-mail.
        /// </summary>
        public static string SavedEmail { get { return Security.ReadSecret(EmailPath); } }

        // ----- Ativação -----
        /// <summary>Ativa por e-mail (1 PC por pedido). Devolve a chave assinada; lança com mensagem amigável.</summary>
        public static string Activate(string email, string machineId) {
            if (!Configured) throw new InvalidOperationException("Ativação online não configurada.");
            string resp;
            try { resp = Request("POST", Url("/activate"), "{\"email\":\"" + Esc(email.Trim()) + "\",\"machineId\":\"" + Esc(machineId) + "\"}"); }
            catch (Exception ex) { Log.Error("Ativação online", ex); throw new InvalidOperationException("Sem conexão com o servidor de licenças. Verifique a internet e tente de novo."); }
            var key = JsonField(resp, "key");
            // A reply without a key shows the server's "error" text, or a generic message when
            // there is none.
            if (string.IsNullOrEmpty(key)) throw new InvalidOperationException(JsonField(resp, "error") ?? "O servidor não respondeu como esperado.");
            // The e-mail is stored only once a key has arrived, and a failed write does not fail
            // the activation.
            try { Security.WriteSecret(EmailPath, email.Trim(), true); } catch { }
            return key;
        }

        /// <summary>Inicia o teste grátis (1 por computador). Devolve a chave de teste.</summary>
        public static string StartTrial(string machineId) {
            if (!Configured) throw new InvalidOperationException("Teste grátis indisponível nesta versão.");
            string resp;
            try { resp = Request("POST", Url("/trial"), "{\"machineId\":\"" + Esc(machineId) + "\"}"); }
            catch (Exception ex) { Log.Error("Teste grátis", ex); throw new InvalidOperationException("Sem conexão com o servidor. Verifique a internet e tente de novo."); }
            var key = JsonField(resp, "key");
            // Same flow as Activate, but no e-mail is stored.
            if (string.IsNullOrEmpty(key)) throw new InvalidOperationException(JsonField(resp, "error") ?? "O servidor não respondeu como esperado.");
            return key;
        }

        /// <summary>Resgata um cupom de teste do promotor. Devolve a chave de teste assinada.</summary>
        public static string Redeem(string code, string machineId) {
            if (!Configured) throw new InvalidOperationException("Cupons indisponíveis nesta versão.");
            string resp;
            try { resp = Request("POST", Url("/redeem"), "{\"code\":\"" + Esc(code.Trim()) + "\",\"machineId\":\"" + Esc(machineId) + "\"}"); }
            catch (Exception ex) { Log.Error("Cupom", ex); throw new InvalidOperationException("Sem conexão com o servidor. Verifique a internet e tente de novo."); }
            var key = JsonField(resp, "key");
            if (string.IsNullOrEmpty(key)) throw new InvalidOperationException(JsonField(resp, "error") ?? "O servidor não respondeu como esperado.");
            // Upper-casing applies only to the log line; the request sent the trimmed code in its
            // original case.
            Log.Info("Cupom usado: " + code.Trim().ToUpperInvariant());
            return key;
        }

        /// <summary>Parece um código de cupom (texto curto, sem espaços, não é uma chave de licença).</summary>
        public static bool LooksLikeCode(string text) {
            var t = (text ?? "").Trim();
            // Accepts 3 to 30 letters, digits, '_' or '-', and rejects text starting with "NVX" in
            // any case, which is treated as a license key. E.g. "PROMO-10" passes, "ab" is too
            // short, "A B" fails on the space.
            return Configured && t.Length >= 3 && t.Length <= 30 && !t.StartsWith("NVX", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(t, "^[A-Za-z0-9_-]+$");
        }

        /// <summary>Se a licença está vencida ou perto de vencer e há e-mail salvo, tenta reativar e devolve a nova licença.</summary>
        public static LicenseInfo TryRenew(LicenseInfo current) {
            try {
                if (!Configured || string.IsNullOrEmpty(SavedEmail)) return current;
                // No renewal while the license is valid and has no expiry or expires at least 3
                // days from now (UTC); e.g. a valid license expiring in 2 days is renewed.
                if (current.Valid && (!current.Expires.HasValue || current.Expires.Value >= DateTime.UtcNow.AddDays(3))) return current;
                var key = Activate(SavedEmail, MachineId.Current);
                var fresh = License.Verify(key, MachineId.Current, "7zC/YbVtTI+7Pd80NifWDzsi1zOfziVhuO/YIQ15V0C7XLgs46kj1whxA7GT+74V0g73+i0r1tZb+SS9lEAf2w==");
                // The new key is saved only if it verifies for this machine; otherwise, or on any
                // exception, the current license is returned unchanged.
                if (fresh.Valid) { MachineId.SaveKey(key); Log.Info("Licença renovada automaticamente"); return fresh; }
            } catch (Exception ex) { Log.Warn("Renovação automática: " + ex.Message); }
            return current;
        }

        // ----- Compra / NPS / aviso -----
        public static string BuyUrl {
            get { var v = Settings.Get("servidor.compra", ""); return string.IsNullOrWhiteSpace(v) || !v.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "https://seusite.com.br/comprar" : v; }
        }
        /// <summary>Link de compra real (diferente do endereço de exemplo).</summary>
        public static bool HasBuyUrl { get { return !string.IsNullOrWhiteSpace(BuyUrl) && !BuyUrl.Contains("seusite.com"); } }
        /// <summary>
        /// Needs both the server's request, cached by Ping, and no earlier answer; the answered
        /// flag outlives later pings.
        /// </summary>
        public static bool AskNps { get { return Settings.Get("servidor.nps", "") == "1" && Settings.Get("nps.respondido", "") != "1"; } }

        public static void SendNps(int score, string comment) {
            if (!Configured) return;
            // The score is clamped to 0..10, e.g. 12 becomes 10 and -1 becomes 0. Network errors
            // are not caught here and reach the caller.
            var j = Request("POST", Url("/nps"), "{\"machineId\":\"" + Esc(MachineId.Current) + "\",\"score\":" + Math.Max(0, Math.Min(10, score)) + ",\"comment\":\"" + Esc(comment ?? "") + "\",\"version\":\"" + Esc(Brand.Version) + "\"}", 10000);
            if (!Regex.IsMatch(j ?? "", "\"ok\"\\s*:\\s*true")) throw new InvalidOperationException(JsonField(j, "error") ?? "Não foi possível enviar agora.");
            // Only a reply with "ok": true marks the survey answered and clears the server flag.
            Settings.Set("nps.respondido", "1"); Settings.Set("servidor.nps", "");
        }

        // ----- Bloqueio remoto -----
        public static bool Blocked { get { return Settings.Get("servidor.bloqueado", "") == "1"; } }
        public static LicenseInfo ApplyBlock(LicenseInfo lic) {
            // A null license passes through; when blocked, any license, valid or not, is replaced
            // by an invalid one with the support message.
            if (!Blocked || lic == null) return lic;
            return new LicenseInfo { Valid = false, Error = "Este PC foi bloqueado. Se acha que é um engano, fale com o suporte." };
        }

        /// <summary>
        /// Raw JSON object text captured by the last successful Ping, or empty when the server sent
        /// no notice.
        /// </summary>
        public static string NoticeJson { get { return Settings.Get("servidor.aviso", ""); } }

        // ----- Ping de saúde (em segundo plano) -----
        public static void Ping(string kind) {
            if (!Configured) return;
            try {
                // Pending errors are read before sending and marked sent only after the server
                // confirms, so a failed ping keeps them for the next one.
                var errs = Usage.PendingErrorsJson();
                var j = Request("POST", Url("/ping"), "{\"machineId\":\"" + Esc(MachineId.Current) + "\",\"version\":\"" + Esc(Brand.Version)
                    + "\",\"kind\":\"" + Esc(kind) + "\",\"use\":" + Usage.PagesJson() + ",\"errs\":" + errs + "}", 10000);
                // A reply without "ok": true leaves every cached setting as it was.
                if (!Regex.IsMatch(j ?? "", "\"ok\"\\s*:\\s*true")) return;
                if (errs != "[]") Usage.ErrorsSent();
                // The pattern only matches a flat object; a notice containing nested braces is
                // stored as empty.
                var m = Regex.Match(j, "\"notice\"\\s*:\\s*(\\{[^{}]*\\})");
                Settings.Set("servidor.aviso", m.Success ? m.Groups[1].Value : "");
                // Each successful ping overwrites the link and the NPS flag, so a field missing
                // from the reply clears them.
                Settings.Set("servidor.compra", JsonField(j, "buyUrl") ?? "");
                Settings.Set("servidor.nps", Regex.IsMatch(j, "\"askNps\"\\s*:\\s*true") ? "1" : "");
                var blocked = Regex.IsMatch(j, "\"blocked\"\\s*:\\s*true");
                // The block flag is written and logged only when it changes.
                if (blocked != Blocked) { Settings.Set("servidor.bloqueado", blocked ? "1" : ""); Log.Warn(blocked ? "PC bloqueado pelo painel" : "PC desbloqueado pelo painel"); }
                Settings.Set("servidor.ping", DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
            } catch (Exception ex) { Log.Warn("Aviso de PC ativo ao servidor falhou: " + ex.Message); }
        }

        // ----- Atualização automática (SHA-256 + assinatura) -----
        public sealed class UpdateInfo { public string Version, Url, Sha256, Signature, Notes; }

        /// <summary>Retorna a atualização se existir uma MAIS NOVA; senão null.</summary>
        public static UpdateInfo CheckUpdate() {
            if (!Configured) return null;
            // Unlike Ping, network errors here reach the caller.
            var j = Request("GET", Url("/update"), null, 10000);
            var u = new UpdateInfo { Version = JsonField(j, "version"), Url = JsonField(j, "url"), Sha256 = JsonField(j, "sha256"), Signature = JsonField(j, "signature"), Notes = JsonField(j, "notes") ?? "" };
            if (string.IsNullOrEmpty(u.Version) || string.IsNullOrEmpty(u.Url)) return null;
            Version remote, local;
            if (!Version.TryParse(u.Version, out remote) || !Version.TryParse(Brand.Version, out local)) return null;
            // Both versions must parse as System.Version; e.g. remote "3.4" against local "3.3.2"
            // returns the update, and equal versions return null.
            return remote > local ? u : null;
        }

        /// <summary>Baixa, confere integridade e assinatura e troca o executável.</summary>
        public static void DownloadAndInstall(UpdateInfo u, Action<int> progress) {
            Security.RequireHttps(u.Url);
            var req = (HttpWebRequest)WebRequest.Create(u.Url); req.UserAgent = "IxsaLio/3.3.2"; req.Timeout = 30000;
            byte[] data;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var src = resp.GetResponseStream())
            using (var ms = new MemoryStream()) {
                var total = resp.ContentLength; var buf = new byte[81920]; long got = 0; int n;
                // The 200 MiB cap counts bytes actually read, not the declared length. Progress is
                // reported only when the server sends a positive length, e.g. 40 MiB of 80 gives
                // 50.
                while ((n = src.Read(buf, 0, buf.Length)) > 0) { ms.Write(buf, 0, n); got += n; if (got > 200L * 1024 * 1024) throw new InvalidOperationException("Atualização grande demais; download cancelado."); if (total > 0 && progress != null) progress((int)(got * 100 / total)); }
                data = ms.ToArray();
            }
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(data);
            var digest = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            // The lowercase hex digest must equal the trimmed, lowercased expected value; a
            // missing value becomes empty and never matches.
            if (!string.Equals(digest, (u.Sha256 ?? "").Trim().ToLowerInvariant(), StringComparison.Ordinal))
                throw new InvalidOperationException("O arquivo baixado está corrompido (SHA-256 não confere).");
            // The signature is checked over the raw hash bytes rather than the file itself.
            if (!License.VerifySignature(hash, u.Signature, "7zC/YbVtTI+7Pd80NifWDzsi1zOfziVhuO/YIQ15V0C7XLgs46kj1whxA7GT+74V0g73+i0r1tZb+SS9lEAf2w=="))
                throw new InvalidOperationException("A atualização não tem a assinatura da Cylelix. Por segurança, não foi instalada.");

            var current = Process.GetCurrentProcess().MainModule.FileName;
            // The verified bytes go next to the executable with a ".new" suffix, leaving the
            // running file untouched.
            var newFile = current + ".new";
            File.WriteAllBytes(newFile, data);
            var helper = Path.Combine(Path.GetTempPath(), "cylelix-update.cmd");
            // The script waits about a second per try (ping -n 2) and retries the move up to 30
            // times while the executable is locked; after the last failure it falls through to the
            // relaunch anyway, starts the app with --aguardar and deletes itself.
            File.WriteAllText(helper,
                "@echo off\r\nset n=0\r\n:retry\r\nping -n 2 127.0.0.1 >nul\r\n"
                + "move /y \"" + newFile + "\" \"" + current + "\" >nul 2>&1\r\n"
                + "if not errorlevel 1 goto ok\r\nset /a n+=1\r\nif %n% lss 30 goto retry\r\n"
                + ":ok\r\nstart \"\" \"" + current + "\" --aguardar\r\ndel \"%~f0\"\r\n", Encoding.ASCII);
            // The script runs detached and this method does not end the current process, so the
            // move can only succeed once it exits.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + helper + "\"") { CreateNoWindow = true, UseShellExecute = false });
            Log.Info("Atualização " + u.Version + " baixada e verificada; reiniciando o app.");
        }
    }
}
