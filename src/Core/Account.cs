/*
 * Keeps the user's online account session and profile on this PC and talks to the account server
 * over HTTPS. Every server call goes through Post, which turns a flat string dictionary into JSON,
 * adds the stored bearer token when asked, and returns the raw response text for Check and
 * Online.JsonField to read. Register, Login and ChangePassword replace the stored token, and
 * Logout clears it together with the machine key, the cached name and the avatar. Each local
 * profile change goes through Changed, which bumps Version, raises ProfileChanged and marks the
 * decoded Avatar bitmap for reload. Cloud backup, referral and ranking calls require a login
 * first.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Cylelix.Core
{
    /// <summary>Conta do usuário - cria, entra e carrega a licença e o perfil de qualquer PC.</summary>
    public sealed class AccountInfo
    {
        /// <summary>
        /// Parse fills these from the login or register response; each field is null when the
        /// response does not carry it.
        /// </summary>
        public string Email, Name;
        public bool HasAvatar;
    }

    public static class Account
    {
        /// <summary>
        /// The three account files live under Brand.DataDir. Logout deletes the avatar and name
        /// files and writes null through the Token setter.
        /// </summary>
        private static string TokenPath { get { return Path.Combine(Brand.DataDir, "conta.token"); } }
        private static string AvatarPath { get { return Path.Combine(Brand.DataDir, "conta.avatar"); } }
        private static string NamePath { get { return Path.Combine(Brand.DataDir, "conta.nome"); } }

        public static bool Enabled { get { return Online.Configured; } }
        /// <summary>
        /// Each read goes to disk, so LoggedIn and every authenticated Post read the secret again.
        /// A failed write is swallowed silently.
        /// </summary>
        public static string Token { get { return Security.ReadSecret(TokenPath); } private set { try { Security.WriteSecret(TokenPath, value, false); } catch { } } }
        public static bool LoggedIn { get { return !string.IsNullOrEmpty(Token); } }

        /// <summary>Nome salvo da conta (ou null).</summary>
        public static string SavedName { get { try { return File.Exists(NamePath) ? File.ReadAllText(NamePath) : null; } catch { return null; } } }

        /// <summary>
        /// TrimEnd keeps one slash between server and path, so a server ending in '/' plus
        /// "/account/login" does not produce a double slash.
        /// </summary>
        private static string Url(string path) { return Online.Server.TrimEnd('/') + path; }

        private static string Post(string path, System.Collections.Generic.Dictionary<string, string> fields, bool auth)
        {
            // Refuses a non-HTTPS URL before the request is built, and so before a body that may
            // carry a password is written.
            Security.RequireHttps(Url(path));
            var req = (HttpWebRequest)WebRequest.Create(Url(path));
            req.Method = "POST"; req.Timeout = 20000; req.UserAgent = "IxsaLio/3.3.2"; req.ContentType = "application/json";
            // With no stored token the request goes out without an Authorization header, and the
            // server decides the outcome.
            if (auth && !string.IsNullOrEmpty(Token)) req.Headers["Authorization"] = "Bearer " + Token;
            var body = Json(fields);
            var bytes = Encoding.UTF8.GetBytes(body);
            req.ContentLength = bytes.Length;
            // ContentLength must be set before the request stream is opened, and writing the body
            // here sends it.
            using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
            }
            catch (WebException we)
            {
                // An HTTP error status still has a response, and its body is returned like a
                // success so Check can show the server's own error text. Only a missing response,
                // such as no network or a timeout, becomes the generic connection message.
                if (we.Response != null)
                    using (var r = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
                throw new InvalidOperationException("Sem conexão com o servidor. Verifique a internet e tente de novo.");
            }
        }

        /// <summary>
        /// Builds a flat JSON object with string values only, so numbers such as the score go as
        /// text. Null values are skipped, which lets callers drop a field by passing null, while an
        /// empty string is sent as "". Keys are written as given.
        /// </summary>
        private static string Json(System.Collections.Generic.Dictionary<string, string> fields)
        {
            var sb = new StringBuilder("{"); bool first = true;
            foreach (var kv in fields)
            {
                if (kv.Value == null) continue;
                if (!first) sb.Append(','); first = false;
                sb.Append('"').Append(kv.Key).Append("\":\"").Append(Esc(kv.Value)).Append('"');
            }
            return sb.Append('}').ToString();
        }

        private static string Esc(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s) { if (c == '"' || c == '\\') sb.Append('\\').Append(c); else if (c == '\n') sb.Append("\\n"); else if (c == '\r') { } else if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); }
            return sb.ToString();
        }

        /// <summary>
        /// Email and name come from Online.JsonField. HasAvatar is decided by a plain text search
        /// for "hasAvatar":true with no space after the colon.
        /// </summary>
        private static AccountInfo Parse(string resp)
        {
            return new AccountInfo
            {
                Email = Online.JsonField(resp, "email"), Name = Online.JsonField(resp, "name"),
                HasAvatar = (Online.JsonField(resp, "hasAvatar") ?? resp).Contains("\"hasAvatar\":true")
            };
        }

        /// <summary>
        /// Success means the text contains "ok":true exactly. Otherwise the method throws the
        /// server's error field or a generic message, so code after Check can assume the request
        /// succeeded.
        /// </summary>
        private static void Check(string resp)
        {
            if (resp == null || !resp.Contains("\"ok\":true"))
                throw new InvalidOperationException(Online.JsonField(resp, "error") ?? "O servidor não respondeu como esperado.");
        }

        public static AccountInfo Register(string name, string email, string password, string order)
        {
            // Sent without auth. After Check passes, the returned token becomes the session, and
            // Save stores the name and email and raises ProfileChanged.
            var resp = Post("/account/register", new System.Collections.Generic.Dictionary<string, string> { { "name", name }, { "email", email }, { "password", password }, { "order", order } }, false);
            Check(resp);
            Token = Online.JsonField(resp, "token");
            var acc = Parse(resp); Save(acc);
            return acc;
        }

        public static AccountInfo Login(string email, string password)
        {
            // Same flow as Register: the token is replaced only after Check passes, then the
            // profile is saved locally.
            var resp = Post("/account/login", new System.Collections.Generic.Dictionary<string, string> { { "email", email }, { "password", password } }, false);
            Check(resp);
            Token = Online.JsonField(resp, "token");
            var acc = Parse(resp); Save(acc);
            return acc;
        }

        /// <summary>Pega a chave de licença da conta para este PC.</summary>
        public static string FetchLicense()
        {
            // Ties the license to MachineId.Current. Check is not called here, so success is
            // judged only by a non-empty key, and the server's error is used when present.
            var resp = Post("/account/license", new System.Collections.Generic.Dictionary<string, string> { { "machineId", MachineId.Current } }, true);
            var key = Online.JsonField(resp, "key");
            if (string.IsNullOrEmpty(key)) throw new InvalidOperationException(Online.JsonField(resp, "error") ?? "Não foi possível obter a licença.");
            return key;
        }

        /// <summary>Salva nome e foto no servidor (para o perfil seguir para outros PCs).</summary>
        public static void UpdateProfile(string name, string avatarDataUrl)
        {
            // Only non-null arguments are sent, so the name or the photo can be updated on its
            // own.
            var f = new System.Collections.Generic.Dictionary<string, string>();
            if (name != null) f["name"] = name;
            if (avatarDataUrl != null) f["avatar"] = avatarDataUrl;
            Check(Post("/account/profile", f, true));
            // Local copies are written only after the server accepts the change, because a server
            // error throws out of Check first.
            if (name != null) try { File.WriteAllText(NamePath, name); } catch { }
            if (avatarDataUrl != null) try { File.WriteAllText(AvatarPath, avatarDataUrl); } catch { }
            Changed();
        }

        /// <summary>Troca a senha e atualiza a sessão deste PC.</summary>
        public static void ChangePassword(string current, string next)
        {
            // The server returns a new token with the password change, and it replaces the stored
            // session.
            var resp = Post("/account/password", new System.Collections.Generic.Dictionary<string, string> { { "current", current }, { "password", next } }, true);
            Check(resp);
            Token = Online.JsonField(resp, "token");
        }

        /// <summary>Baixa a foto do servidor (data URL) - usado ao entrar em um PC novo.</summary>
        public static string FetchAvatar()
        {
            // Any failure, including no connection, falls back to the cached data URL. An empty
            // server reply is returned as is and leaves the cache unchanged.
            try
            {
                var resp = Post("/account/avatar", new System.Collections.Generic.Dictionary<string, string>(), true);
                var d = Online.JsonField(resp, "avatar");
                if (!string.IsNullOrEmpty(d)) try { File.WriteAllText(AvatarPath, d); } catch { }
                return d;
            }
            catch { return CachedAvatar; }
        }

        public static string CachedAvatar { get { try { return File.Exists(AvatarPath) ? File.ReadAllText(AvatarPath) : null; } catch { return null; } } }

        public static void Logout()
        {
            // The server logout is best-effort. The local cleanup below runs even when it fails or
            // when the account is not configured.
            if (Enabled && LoggedIn) { try { Post("/account/logout", new System.Collections.Generic.Dictionary<string, string>(), true); } catch { } }
            Token = null;
            MachineId.ClearKey();
            try { File.Delete(AvatarPath); File.Delete(NamePath); } catch { }
            // Disposing the bitmap and resetting _avatarSrc makes the next Avatar read decode from
            // scratch.
            if (_avatar != null) { _avatar.Dispose(); _avatar = null; }
            _avatarSrc = null;
            Changed();
            Log.Info("Saiu da conta");
        }

        private static void Save(AccountInfo acc)
        {
            try { if (acc.Name != null) File.WriteAllText(NamePath, acc.Name); } catch { }
            // The email goes to a separate secret file that Logout does not delete.
            try { if (acc.Email != null) Security.WriteSecret(Path.Combine(Brand.DataDir, "licenca.email"), acc.Email, true); } catch { }
            Changed();
        }

        // ===================== PERFIL LOCAL (nome + foto) =====================

        public static event Action ProfileChanged;
        /// <summary>
        /// Goes up by one on every Changed call, so a view can compare it with a stored value to
        /// know whether to redraw.
        /// </summary>
        public static int Version { get; private set; }
        /// <summary>
        /// Starts true so the first Avatar read decodes any photo cached by an earlier run.
        /// </summary>
        private static bool _dirty = true;
        private static Bitmap _avatar;
        private static string _avatarSrc;

        /// <summary>Nome para mostrar: o que você escolheu; se não tiver, o nome da conta; senão "Usuario".</summary>
        public static string DisplayName(LicenseInfo lic)
        {
            // Priority is the locally saved name, then the license customer, then a fixed default.
            // Whitespace-only names count as missing.
            string saved = SavedName;
            if (!string.IsNullOrWhiteSpace(saved)) return saved.Trim();
            if (lic != null && !string.IsNullOrWhiteSpace(lic.Customer)) return lic.Customer.Trim();
            return "Usuário";
        }

        private static void Changed()
        {
            // _dirty is set before the event fires, so handlers that read Avatar get the new
            // photo.
            _dirty = true;
            Version++;
            // The delegate is copied first so a handler that unsubscribes in between cannot cause
            // a call on null.
            var ev = ProfileChanged;
            if (ev != null) ev();
        }

        /// <summary>Foto do usuário como imagem (null se nao tiver). Só é decodificada de novo
        /// quando o perfil muda e a foto salva é outra.</summary>
        public static Bitmap Avatar
        {
            get
            {
                // A clean state returns the last bitmap without touching the disk.
                if (!_dirty) return _avatar;
                _dirty = false;
                string d = CachedAvatar;
                // If the data URL is the same as the last decode, the current bitmap is kept, so
                // saving an identical photo costs no decode.
                if (d == _avatarSrc) return _avatar;
                if (_avatar != null) { _avatar.Dispose(); _avatar = null; }
                _avatarSrc = d;
                try
                {
                    // Needs text before "base64,": i > 0 rules out a missing marker (-1) and a
                    // string that starts with it. The payload begins 7 characters later, the
                    // length of "base64,".
                    int i = d == null ? -1 : d.IndexOf("base64,");
                    if (i > 0)
                    {
                        byte[] bytes = Convert.FromBase64String(d.Substring(i + 7));
                        // Copying into a new Bitmap lets the stream and the decoded image be
                        // disposed at once, since GDI+ otherwise needs its source stream kept
                        // open. A bad payload leaves _avatar null.
                        using (var ms = new MemoryStream(bytes))
                        using (var tmp = Image.FromStream(ms))
                            _avatar = new Bitmap(tmp);
                    }
                }
                catch { _avatar = null; }
                return _avatar;
            }
        }

        /// <summary>Recorta/reduz a foto para 192px e devolve como data URL JPEG pequeno (sem PowerShell).</summary>
        public static string MakeAvatar(string imagePath)
        {
            // Takes the largest centered square: a 640x480 picture gives side 480 and a crop
            // starting at (80, 0), scaled to 192x192.
            using (var src = Image.FromFile(imagePath))
            {
                int side = Math.Min(src.Width, src.Height);
                var crop = new Rectangle((src.Width - side) / 2, (src.Height - side) / 2, side, side);
                using (var bmp = new Bitmap(192, 192, PixelFormat.Format24bppRgb))
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        // Fills with black before drawing; the target is 24-bit, so no
                        // transparency is kept.
                        g.Clear(Color.Black);
                        g.DrawImage(src, new Rectangle(0, 0, 192, 192), crop, GraphicsUnit.Pixel);
                    }
                    // reduz a qualidade ate o data URL ficar abaixo de 55000 caracteres
                    for (long q = 88; q >= 40; q -= 12)
                    {
                        // Tries qualities 88, 76, 64, 52 and 40. The first data URL under 55000
                        // characters is returned, and if even 40 is too large the method throws
                        // after the loop.
                        using (var ms = new MemoryStream())
                        {
                            var enc = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
                            var ep = new EncoderParameters(1);
                            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, q);
                            bmp.Save(ms, enc, ep);
                            string du = "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
                            if (du.Length < 55000) return du;
                        }
                    }
                }
            }
            throw new InvalidOperationException("Não foi possível usar essa imagem. Tente outra foto.");
        }

        /// <summary>Guarda o perfil: local e, se tiver conta, também no servidor (segue para outros PCs).</summary>
        public static void SaveProfile(string name, string avatarDataUrl, bool removeAvatar = false)
        {
            // Local files are written and Changed fires before any network call, so the profile
            // updates on this PC even if the server call then throws.
            if (name != null) { try { File.WriteAllText(NamePath, name.Trim()); } catch { } }
            if (removeAvatar) { try { File.Delete(AvatarPath); } catch { } }
            else if (avatarDataUrl != null) { try { File.WriteAllText(AvatarPath, avatarDataUrl); } catch { } }
            Changed();
            if (Enabled && LoggedIn)
            {
                var f = new System.Collections.Generic.Dictionary<string, string>();
                if (name != null) f["name"] = name.Trim();
                // A removed photo is sent as an empty string rather than left out, because Json
                // drops only null values.
                if (removeAvatar) f["avatar"] = ""; else if (avatarDataUrl != null) f["avatar"] = avatarDataUrl;
                Check(Post("/account/profile", f, true));
            }
        }

        /// <summary>Em PC novo com a mesma conta, puxa a foto do usuário (não faz mal se falhar).</summary>
        public static void SyncAvatar()
        {
            if (!Enabled || !LoggedIn) return;
            // Changed fires only when the fetched data URL differs from the cache read just
            // before. On failure FetchAvatar returns that same cache, so nothing fires.
            string before = CachedAvatar;
            if (FetchAvatar() != before) Changed();
        }

        // ===================== NUVEM + INDICAÇÃO + RANKING =====================

        private static void RequireLogin()
        {
            // Runs before any network call, so a logged-out user gets this message instead of a
            // server error.
            if (!Enabled || !LoggedIn) throw new InvalidOperationException("Entre na sua conta Cylelix para usar esta função.");
        }

        private static int JsonInt(string json, string field)
        {
            // Matches an integer after the field name, allowing spaces around the colon. A missing
            // field or a null response gives 0, but a number too large for int makes int.Parse
            // throw.
            var m = Regex.Match(json ?? "", "\"" + field + "\"\\s*:\\s*(-?\\d+)");
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }

        // --- Backup na nuvem ---
        public static string SaveBackup(string data)
        {
            RequireLogin();
            // Environment.MachineName is sent with the backup, and LoadBackup returns it as the
            // third item.
            var resp = Post("/account/backup/save", new System.Collections.Generic.Dictionary<string, string> { { "data", data }, { "pc", Environment.MachineName } }, true);
            Check(resp);
            return Online.JsonField(resp, "at");
        }

        /// <summary>
        /// Items are the data, the time and the PC name as the server sent them; any of them may be
        /// null when missing.
        /// </summary>
        public static Tuple<string, string, string> LoadBackup() // data, at, pc
        {
            RequireLogin();
            var resp = Post("/account/backup/get", new System.Collections.Generic.Dictionary<string, string>(), true);
            Check(resp);
            return Tuple.Create(Online.JsonField(resp, "data"), Online.JsonField(resp, "at"), Online.JsonField(resp, "pc"));
        }

        // --- Indicação ---
        public static Tuple<string, int, int, string> Referral() // code, invites, days, by
        {
            // Returns the code, invite count, days and referrer. The two counts use JsonInt, so a
            // missing number reads as 0.
            RequireLogin();
            var resp = Post("/account/referral", new System.Collections.Generic.Dictionary<string, string>(), true);
            Check(resp);
            return Tuple.Create(Online.JsonField(resp, "code"), JsonInt(resp, "invites"), JsonInt(resp, "days"), Online.JsonField(resp, "by"));
        }

        public static string RedeemReferral(string code)
        {
            RequireLogin();
            // The code is trimmed and upper-cased, so " abc12 " is sent as "ABC12", and null is
            // sent as an empty string.
            var resp = Post("/account/referral/redeem", new System.Collections.Generic.Dictionary<string, string> { { "code", (code ?? "").Trim().ToUpperInvariant() } }, true);
            Check(resp);
            return Online.JsonField(resp, "msg") ?? "Código aplicado.";
        }

        // --- Ranking de desempenho ---
        public static string SubmitScore(int score, string cpu, string gpu, string parts)
        {
            RequireLogin();
            // The score is sent as text, and the raw response is returned for the caller to parse.
            var resp = Post("/score/submit", new System.Collections.Generic.Dictionary<string, string> { { "score", score.ToString() }, { "cpu", cpu }, { "gpu", gpu }, { "parts", parts } }, true);
            Check(resp);
            return resp;
        }

        public static string Ranking()
        {
            RequireLogin();
            // Returns the raw response text after Check, leaving the parsing to the caller.
            var resp = Post("/score/top", new System.Collections.Generic.Dictionary<string, string>(), true);
            Check(resp);
            return resp;
        }

        public static void LeaveRanking()
        {
            RequireLogin();
            Check(Post("/score/leave", new System.Collections.Generic.Dictionary<string, string>(), true));
        }
    }
}
