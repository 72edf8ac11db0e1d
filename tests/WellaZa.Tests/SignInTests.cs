/*
 * Covers the sign-in paths of the wizard's first step: saving an API key, listing subjects with
 * their error texts, and browser-style OAuth against the local API server. BrowserSignIn plays the
 * browser's part, so the vault can be seeded with tokens whose access token has already expired.
 * That forces the form to refresh before it lists subjects. Refused then proves the old refresh
 * token no longer works, whether after rotation or after sign-out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace WellaZa.Tests
{
    public class SignInTests
    {
        [Fact]
        public void Api_key_is_saved_encrypted_and_loads_the_subjects()
        {
            using (var api = new ApiServer())
            using (var h = new Harness())
            {
                h.Write("settings.txt", api.Settings("oauth"));
                var f = h.Form();
                Harness.Click(f, "Rozšírené nastavenia (adresa API, API kľúč)");
                Harness.Find<CheckBox>(f, "Použiť API kľúč").Checked = true;
                Assert.Equal("Režim API kľúč: kľúč nie je uložený (rozšírené nastavenia).", Harness.Find<Label>(f, "Režim API kľúč").Text);
                // Saving with an empty box writes no key file.
                Harness.Click(f, "Uložiť kľúč");
                Assert.False(File.Exists(Paths.KeyFile));
                // The surrounding spaces are trimmed on save.
                Harness.All<TextBox>(f).Single(t => t.UseSystemPasswordChar).Text = " wz-demo-key-1 ";
                Harness.Click(f, "Uložiť kľúč");
                // The file content differs from the plain key, yet LoadKey returns the key itself.
                Assert.NotEqual("wz-demo-key-1", File.ReadAllText(Paths.KeyFile));
                Assert.Equal("wz-demo-key-1", Vault.LoadKey());
                Assert.Equal("Režim API kľúč: kľúč je uložený.", Harness.Find<Label>(f, "Režim API kľúč").Text);
                Harness.Click(f, "Pokračovať");
                var list = Harness.All<ListView>(f).Single(l => l.Visible);
                Assert.Equal(new[] { "Alfa s.r.o.|31234567|Vlastník", "Gama účtovníctvo s.r.o.|50111222|Účtovník", "Delta SZČO|41000333|Prehliadač (len čítanie)" },
                    list.Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));
                // The first subject is preselected.
                Assert.True(list.Items[0].Selected);
                f.Close();
                // Closing the form keeps the mode as apikey.
                Assert.Equal("apikey", Settings.Load()["Mode"]);
            }
        }

        [Fact]
        public void Subjects_mark_paired_ones_and_explain_a_wrong_key_a_stopped_server_and_an_empty_account()
        {
            using (var h = new Harness())
            {
                string empty = Path.Combine(h.Config, "empty.json");
                // This is an account with a key but no subjects, served by a second server
                // instance.
                File.WriteAllText(empty, "{\"account\":{\"api_keys\":[\"k\"]},\"subjects\":[]}");
                using (var api = new ApiServer())
                {
                    h.Write("settings.txt", api.Settings("apikey"));
                    h.Write("pairings.txt", Harness.Line("s2", "Gama", 30) + "\n");
                    Vault.SaveKey("wz-demo-key-2");
                    var f = h.Form();
                    Harness.Click(f, "Pridať ďalší subjekt");
                    var list = Harness.All<ListView>(f).Single(l => l.Visible);
                    // s2 is already paired, so its row carries a marker and the muted color.
                    Assert.Equal("Gama účtovníctvo s.r.o.  (už spárovaný)", list.Items[1].Text);
                    Assert.Equal(Brand.Muted, list.Items[1].ForeColor);
                    // Replacing the key makes the reload fail with 401. The list hides and the
                    // info line shows Api.Explain's text for a 401.
                    Vault.SaveKey("wrong");
                    Harness.Click(f, "Načítať znova");
                    Assert.False(list.Visible);
                    Assert.Equal(Api.Explain(new ApiException(401, "", "", "")), Harness.Info(f));
                    // Once the server is disposed, the reload fails with a connection error and
                    // shows the WebException explanation.
                    api.Dispose();
                    Harness.Click(f, "Načítať znova");
                    Assert.Equal(Api.Explain(new WebException()), Harness.Info(f));
                    f.Close();
                }
                using (var api = new ApiServer(empty))
                {
                    h.Write("settings.txt", api.Settings("apikey"));
                    Vault.SaveKey("k");
                    var f = h.Form();
                    Harness.Click(f, "Pridať ďalší subjekt");
                    // A subject list that loads but is empty gets its own message.
                    Assert.StartsWith("Váš účet nemá prístup k žiadnemu subjektu", Harness.Info(f));
                }
            }
        }

        /// <summary>What a browser does for OAuth.Login: authorize with a PKCE pair, follow the redirect's code
        /// into the code exchange; stored the way Login returns it, with the access token already expired.</summary>
        internal static Dictionary<string, object> BrowserSignIn(OAuth.Endpoints ep)
        {
            // The verifier is a prefix plus two 32-hex GUIDs, 73 characters in total, within the
            // 43–128 range PKCE allows.
            string verifier = "verifier-" + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            string challenge;
            // The S256 challenge is SHA-256 of the verifier, base64url-encoded without padding.
            using (var sha = SHA256.Create())
                challenge = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // Nothing listens at this redirect: auto-redirect is off, and only the Location header
            // is read.
            string redirect = "http://127.0.0.1:9/callback";
            var req = (HttpWebRequest)WebRequest.Create(ep.Authorize + "?response_type=code&client_id=" + OAuth.ClientId + "&redirect_uri="
                + Uri.EscapeDataString(redirect) + "&scope=x&state=st1&code_challenge=" + challenge + "&code_challenge_method=S256");
            req.AllowAutoRedirect = false;
            string location;
            using (var resp = (HttpWebResponse)req.GetResponse()) location = resp.Headers["Location"];
            Assert.Contains("state=st1", location);
            // The code is the text after "code=" up to the next "&"; for example
            // "?code=abc&state=st1" gives "abc".
            string code = location.Substring(location.IndexOf("code=") + 5).Split('&')[0];
            var j = Json.Parse(Http.PostForm(ep.Token, new Dictionary<string, string> {
                { "grant_type", "authorization_code" }, { "code", code }, { "redirect_uri", redirect }, { "client_id", OAuth.ClientId }, { "code_verifier", verifier } }));
            // Setting expires_at ten seconds in the past forces a refresh on first use.
            j["expires_at"] = OAuth.UnixNow() - 10;
            j["token_endpoint"] = ep.Token;
            j["revoke_endpoint"] = ep.Revoke;
            j["client_id"] = OAuth.ClientId;
            return j;
        }

        /// <summary>
        /// A refresh with the given token must fail with 400 invalid_grant, meaning the server no
        /// longer accepts that token.
        /// </summary>
        static void Refused(Dictionary<string, object> tokens, string refreshToken)
        {
            var ex = Assert.Throws<ApiException>(() => Http.PostForm(Json.Str(tokens, "token_endpoint"), new Dictionary<string, string> {
                { "grant_type", "refresh_token" }, { "refresh_token", refreshToken }, { "client_id", OAuth.ClientId } }));
            Assert.Equal(400, ex.Status);
            Assert.Equal("invalid_grant", ex.Code);
        }

        [Fact]
        public void Browser_sign_in_tokens_load_the_subjects_through_a_refresh()
        {
            using (var api = new ApiServer())
            using (var h = new Harness())
            {
                // Discovery against an unreachable address falls back to the given authorize URL
                // plus /oauth/token and /oauth/revoke on the base. The trailing "/" of the base
                // gives no double slash.
                var fallback = OAuth.Discover(api.Url + "/login", "http://127.0.0.1:9/.well-known/openid-configuration", api.Url + "/");
                Assert.Equal(new[] { api.Url + "/login", api.Url + "/oauth/token", api.Url + "/oauth/revoke" }, new[] { fallback.Authorize, fallback.Token, fallback.Revoke });
                // With a reachable discovery document, the advertised /oauth/authorize replaces
                // the given login address.
                var ep = OAuth.Discover(api.Url + "/login", api.Url + "/.well-known/openid-configuration", api.Url);
                Assert.Equal(api.Url + "/oauth/authorize", ep.Authorize);
                var tokens = BrowserSignIn(ep);
                Vault.SaveTokens(tokens);
                h.Write("settings.txt", api.Settings("oauth"));
                var f = h.Form();
                // Tokens that are present but expired still count as signed in.
                Assert.Equal("Prihlásený. Prihlásenie sa obnovuje automaticky.", Harness.Find<Label>(f, "Prihlásený.").Text);
                Harness.Click(f, "Pokračovať");
                Assert.Equal(3, Harness.All<ListView>(f).Single(l => l.Visible).Items.Count);
                var saved = Vault.LoadTokens();
                // Loading subjects refreshed the tokens: the refresh token rotated, and the new
                // expiry is more than 3000 s ahead.
                Assert.NotEqual(Json.Str(tokens, "refresh_token"), Json.Str(saved, "refresh_token"));
                Assert.True(Json.Num(saved, "expires_at", 0) > OAuth.UnixNow() + 3000);
                // After the rotation the old refresh token is refused.
                Refused(tokens, Json.Str(tokens, "refresh_token"));
            }
        }

        [Fact]
        public void Sign_out_revokes_the_refresh_token_and_clears_the_tokens()
        {
            using (var api = new ApiServer())
            using (var h = new Harness())
            {
                var tokens = BrowserSignIn(OAuth.Discover("", api.Url + "/.well-known/openid-configuration", api.Url));
                Vault.SaveTokens(tokens);
                h.Write("settings.txt", api.Settings("oauth"));
                var f = h.Form();
                // Sign-out deletes the token file and revokes the token on the server, so the
                // refresh token is refused afterward.
                Harness.Click(f, "Odhlásiť");
                Assert.False(File.Exists(Paths.TokenFile));
                Assert.Equal("Neprihlásený.", Harness.Find<Label>(f, "Neprihlásený").Text);
                Refused(tokens, Json.Str(tokens, "refresh_token"));
            }
        }
    }
}
