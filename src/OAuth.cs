/*
 * Runs a browser-based OAuth2 authorization-code login with an S256 PKCE challenge, catching the
 * redirect on a one-shot loopback socket, and later keeps the access token fresh through
 * refresh-token grants. Discover resolves the authorize, token and revoke endpoints. Login uses
 * them and stores the token endpoint, revoke endpoint and client id inside the returned token
 * dictionary, so EnsureAccessToken and RevokeBestEffort need only that dictionary.
 * EnsureAccessToken serializes refreshes across processes with a named mutex, and inside it
 * rereads and rewrites the tokens through Vault.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace WellaZa
{
    /// <summary>OAuth2 Authorization Code flow s PKCE (S256) a loopback-om IP127.0.0.1,
    /// plus refresh tokenov. Tajomstvá (client_secret, pôvodné refresh/PAT) nikdy nepotrebuje –
    /// token endpoint je volaný bez Authorization hlavičky.</summary>
    static class OAuth
    {
        /// <summary>
        /// Sent as client_id at login and copied into the token, so later refresh and revoke calls
        /// reuse the id the token was issued to.
        /// </summary>
        public static string ClientId = "oblafen";
        public static string Scope = "subjects:read invoices:read offline_access";

        public class Endpoints { public string Authorize, Token, Revoke; }

        /// <summary>Discovery: GET na discovery_url; pri chybe fallback na domnené cesty apiBase.</summary>
        public static Endpoints Discover(string loginUrl, string discoveryUrl, string apiBase)
        {
            var ep = new Endpoints();
            // Any failure here, whether a failed request or unparsable JSON, is swallowed. Each
            // endpoint still missing afterwards is filled separately below, so a document lacking
            // only revocation_endpoint keeps the other two.
            try
            {
                var j = Json.Parse(Http.Get(discoveryUrl, null));
                ep.Authorize = Json.Str(j, "authorization_endpoint");
                ep.Token = Json.Str(j, "token_endpoint");
                ep.Revoke = Json.Str(j, "revocation_endpoint");
            }
            catch { /* discovery nedostupné – fallback nižšie */ }
            if (string.IsNullOrEmpty(ep.Authorize)) ep.Authorize = loginUrl.TrimEnd('/');
            // A trailing slash is trimmed first, so an apiBase of "base/" gives "base/oauth/token"
            // without a doubled slash.
            if (string.IsNullOrEmpty(ep.Token)) ep.Token = apiBase.TrimEnd('/') + "/oauth/token";
            if (string.IsNullOrEmpty(ep.Revoke)) ep.Revoke = apiBase.TrimEnd('/') + "/oauth/revoke";
            return ep;
        }

        /// <summary>
        /// Base64url without padding, as PKCE values need. 32 bytes give 44 Base64 characters
        /// ending in one '=', so 43 here; 16 bytes drop two '=' and give 22.
        /// </summary>
        static string B64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        static byte[] Rnd(int n) { var b = new byte[n]; using (var r = new RNGCryptoServiceProvider()) r.GetBytes(b); return b; }

        public static long UnixNow() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        /// <summary>Plný browser login; vráti token JSON (access_token, refresh_token, expires_at, endpoints).</summary>
        public static Dictionary<string, object> Login(Endpoints ep, Action<string> log, int timeoutSec)
        {
            // The verifier stays in memory and is sent only at the code exchange. The authorize
            // URL carries just its SHA-256 hash, so an intercepted code is useless without it.
            var verifier = B64Url(Rnd(32));
            // The redirect echoes state back, and the callback checks it to tie the response to
            // this login.
            var state = B64Url(Rnd(16));
            string challenge;
            using (var sha = SHA256.Create()) challenge = B64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));

            // loopback listener na efemérnom porte
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system pick a free port. It is read back after Start because the
            // redirect URI must name it and is sent again unchanged in the code exchange.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var redirectUri = "http://127.0.0.1:" + port + "/callback";

            // state and challenge are base64url, so unlike the other values they need no escaping.
            var url = ep.Authorize
                + "?response_type=code"
                + "&client_id=" + Uri.EscapeDataString(ClientId)
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                + "&scope=" + Uri.EscapeDataString(Scope)
                + "&state=" + state
                + "&code_challenge=" + challenge
                + "&code_challenge_method=S256";

            log("Otváram prehliadač na prihlásenie…");
            // If the browser cannot be launched, the listener is stopped before the exception is
            // rethrown, so the port is not left bound.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { try { listener.Stop(); } catch { } throw; }

            string code = null, err = null;
            // Set in the thread's finally block, so the wait loop wakes on success, on a rejected
            // callback and on any exception alike.
            var done = new ManualResetEvent(false);
            var th = new Thread(() =>
            {
                try
                {
                    // Only the first connection is accepted and answered, and its single read of
                    // up to 8192 bytes must contain the request line.
                    using (var client = listener.AcceptTcpClient())
                    using (var ns = client.GetStream())
                    {
                        var buf = new byte[8192];
                        int n = ns.Read(buf, 0, buf.Length);
                        var req = Encoding.ASCII.GetString(buf, 0, n);
                        // GET /callback?code=..&state=.. HTTP/1.1
                        var first = req.Split(new[] { '\n' })[0];
                        // The path lies between the first and the last space. "GET
                        // /callback?code=a&state=b HTTP/1.1\r" yields "/callback?code=a&state=b",
                        // because the \r left by splitting on \n stays after the last space.
                        // Without two spaces the path is empty, which reads as a missing state.
                        int s1 = first.IndexOf(' '), s2 = first.LastIndexOf(' ');
                        var path = (s1 >= 0 && s2 > s1) ? first.Substring(s1 + 1, s2 - s1 - 1) : "";
                        var q = ParseQuery(path);
                        // Checks run in order: a server error wins, then a missing or different
                        // state, then a missing code. Exactly one of code and err ends up set.
                        if (q.ContainsKey("error")) err = q["error"] + (q.ContainsKey("error_description") ? ": " + q["error_description"] : "");
                        else if (!q.ContainsKey("state") || q["state"] != state) err = "neplatný state";
                        else if (q.ContainsKey("code")) code = q["code"]; else err = "chýba code";

                        var ok = err == null;
                        var html = "<html><meta charset='utf-8'><body style='font-family:Segoe UI,Arial;padding:48px;color:#202124'>"
                                 + "<h2>" + (ok ? "Prihlásenie dokončené" : "Prihlásenie zlyhalo") + "</h2>"
                                 + "<p style='font-size:15px'>" + (ok ? "Môžete zavrieť toto okno a vrátiť sa do konektora." : WebUtility.HtmlEncode(err)) + "</p>"
                                 + "</body></html>";
                        var body = Encoding.UTF8.GetBytes(html);
                        var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: "
                                 + body.Length + "\r\nConnection: close\r\n\r\n");
                        ns.Write(head, 0, head.Length); ns.Write(body, 0, body.Length); ns.Flush();
                    }
                }
                catch (Exception ex) { err = ex.Message; }
                finally { done.Set(); }
            }) { IsBackground = true };
            th.Start();
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSec);
            // Polls every 100 ms and pumps window messages, so a caller on a UI thread stays
            // responsive while waiting.
            while (!done.WaitOne(100))
            {
                System.Windows.Forms.Application.DoEvents(); // pump, ak by sa to volalo z UI callstacku
                if (DateTime.UtcNow > deadline)
                {
                    // Stopping the listener on timeout also makes the blocked accept fail, so the
                    // background thread ends.
                    try { listener.Stop(); } catch { }
                    throw new Exception("Čas na prihlásenie vypršal (" + timeoutSec + " s). Skúste to znova.");
                }
            }
            try { listener.Stop(); } catch { }
            if (err != null) throw new Exception("Prihlásenie zamietnuté: " + err);

            log("Vymieňam kód za token…");
            // redirect_uri must equal the one sent to the authorize endpoint, and code_verifier
            // lets the server check it against the earlier challenge.
            var form = new Dictionary<string, string>
            {
                {"grant_type","authorization_code"}, {"code",code}, {"redirect_uri",redirectUri}, {"client_id",ClientId}, {"code_verifier",verifier}
            };
            var j = Json.Parse(Http.PostForm(ep.Token, form));
            if (string.IsNullOrEmpty(Json.Str(j, "access_token"))) throw new Exception("Token endpoint nevrátil access_token.");
            // The relative expiry becomes an absolute Unix second: now 1000 plus expires_in 3600
            // gives 4600.
            j["expires_at"] = UnixNow() + Json.Num(j, "expires_in", 3600);
            j["token_endpoint"] = ep.Token;
            j["revoke_endpoint"] = ep.Revoke;
            j["client_id"] = ClientId;
            return j;
        }

        /// <summary>Vráti platný access token (refreshne ak treba). Pod pomenovaným mutexom –
        /// konektor štartuje per firma a viac inštancií by inak pri expirácii vymieňalo
        /// ten istý jednorazový RT.</summary>
        public static string EnsureAccessToken(Dictionary<string, object> tok, Action<string> log)
        {
            // Local\ scopes the mutex to the current login session, so instances in that session
            // refresh one at a time.
            using (var mtx = new Mutex(false, @"Local\WellaZaTokens"))
            {
                bool locked = false;
                // After 30 s without the lock the code continues unlocked. A mutex abandoned by a
                // holder that ended without releasing it is now owned and counts as locked.
                try { locked = mtx.WaitOne(30000); }
                catch (AbandonedMutexException) { locked = true; }
                try
                {
                    // v mutexe čerstvé tokeny z trezora – iná inštancia mohla medzičasom refreshnúť
                    var vaulted = Vault.LoadTokens();
                    // Vaulted tokens replace the passed dictionary, so a refresh done meanwhile by
                    // another instance is used instead of reusing an already rotated refresh
                    // token.
                    if (vaulted != null) tok = vaulted;

                    long now = UnixNow();
                    // The token counts as expired 60 s early. With now 1000, an expires_at of 1061
                    // is reused, while 1060 triggers a refresh.
                    if (!string.IsNullOrEmpty(Json.Str(tok, "access_token")) && Json.Num(tok, "expires_at", 0) > now + 60)
                        return Json.Str(tok, "access_token");

                    var rt = Json.Str(tok, "refresh_token");
                    if (string.IsNullOrEmpty(rt))
                        throw new ApiException(401, "token_expired", "", "Prihlásenie vypršalo");

                    // obnovenie CEZ token_endpoint; client_id patrí k refresh tokenu, nie ku konektoru
                    log("Obnovujem prihlásenie…");
                    var form = new Dictionary<string, string>
                    {
                        {"grant_type","refresh_token"}, {"refresh_token",rt}, {"client_id",Json.Str(tok,"client_id")}
                    };
                    var j = Json.Parse(Http.PostForm(Json.Str(tok, "token_endpoint"), form));
                    var access = Json.Str(j, "access_token");
                    if (string.IsNullOrEmpty(access)) throw new ApiException(401, "token_expired", "", "Token endpoint nevrátil access_token");
                    tok["access_token"] = access;
                    var newRt = Json.Str(j, "refresh_token");
                    // The old refresh token is kept unless the server returns a new one.
                    if (!string.IsNullOrEmpty(newRt)) tok["refresh_token"] = newRt;
                    tok["expires_at"] = now + Json.Num(j, "expires_in", 3600);
                    // Saved while still holding the mutex, so the next instance to get it reads
                    // these tokens.
                    Vault.SaveTokens(tok);
                    return access;
                }
                finally { if (locked) { try { mtx.ReleaseMutex(); } catch { } } }
            }
        }

        /// <summary>
        /// Revokes the refresh token. Nothing is sent without both an endpoint and a token, and
        /// every failure is swallowed.
        /// </summary>
        public static void RevokeBestEffort(Dictionary<string, object> tok)
        {
            try
            {
                var rev = Json.Str(tok, "revoke_endpoint");
                var rt = Json.Str(tok, "refresh_token");
                if (rev.Length > 0 && rt.Length > 0)
                    Http.PostForm(rev, new Dictionary<string, string> { { "token", rt }, { "token_type_hint", "refresh_token" }, { "client_id", Json.Str(tok, "client_id") } });
            }
            catch { }
        }

        /// <summary>
        /// Reads pairs after the first '?' and percent-decodes keys and values. In a value '+'
        /// becomes a space before decoding, so "v=a+b%2Bc" gives "a b+c". Pairs without '=' or with
        /// an empty key are skipped, and a repeated key keeps its last value.
        /// </summary>
        static Dictionary<string, string> ParseQuery(string path)
        {
            var d = new Dictionary<string, string>();
            int i = path.IndexOf('?');
            if (i < 0) return d;
            foreach (var part in path.Substring(i + 1).Split('&'))
            {
                int e = part.IndexOf('=');
                if (e > 0) d[Uri.UnescapeDataString(part.Substring(0, e))] = Uri.UnescapeDataString(part.Substring(e + 1).Replace('+', ' '));
            }
            return d;
        }
    }
}
