/*
 * Imitates the Google and Discord OAuth endpoints and a cloud login endpoint on a local
 * HttpListener, which Serve answers one request at a time. Authorize records a fresh code against
 * the provider, client id and redirect URI. Token accepts that code once and issues a token, which
 * /discord/me and the cloud login then look up in the tokens dictionary. For Google it is the
 * id_token, not the access token, that the cloud login accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using FendeTor.Common.Login;
using SellaNo.Installer;

namespace FendeTor.Tests
{
    /// <summary>
    /// Stand-in for the sign-in services of the login page: the Google and Discord OAuth providers
    /// (authorize, token, Discord's users/@me) and DARLIN Cloud's installer login
    /// (DarlinCloudClient.LoginPath under CloudUrl). Listens on 127.0.0.1 at the port the test
    /// gives. Authorize approves at once and redirects with a fresh code and the state; token
    /// exchanges that code, once, for a fresh token; the cloud registers only tokens issued here.
    /// </summary>
    internal sealed class LoginStub : IDisposable
    {
        internal const string GoogleSub = "109876543210";
        internal const string DiscordId = "80351110224678912";
        internal const string DiscordEmail = "nelly@example.test";
        internal const string RefusedMessage = "The provider token was not issued for this provider.";

        private readonly HttpListener listener = new HttpListener();
        private readonly OAuthClientConfig clients;
        // code -> provider|client id|redirect uri, and provider token -> provider|user id
        private readonly Dictionary<string, string> codes = new Dictionary<string, string>();
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        private readonly HashSet<string> users = new HashSet<string>();

        internal readonly string Url;
        internal string CloudUrl => Url + "/cloud";
        /// <summary>The last registration the cloud accepted.</summary>
        internal XElement LastRegistration;

        internal LoginStub(int port, OAuthClientConfig clients)
        {
            this.clients = clients;
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Task.Run(Serve);
        }

        internal LoginEndpoints Endpoints => new LoginEndpoints
        {
            GoogleAuthorize = Url + "/google/authorize",
            GoogleToken = Url + "/google/token",
            DiscordAuthorize = Url + "/discord/authorize",
            DiscordToken = Url + "/discord/token",
            DiscordMe = Url + "/discord/me"
        };

        public void Dispose() => listener.Close();

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                try { Handle(c.Request, c.Response); }
                finally { c.Response.Close(); }
            }
        }

        private void Handle(HttpListenerRequest q, HttpListenerResponse a)
        {
            string path = q.Url.AbsolutePath;
            string body = new StreamReader(q.InputStream, Encoding.UTF8).ReadToEnd();
            string provider = path.StartsWith("/discord/") ? "discord" : "google";
            if (path.EndsWith("/authorize"))
            {
                string code = Guid.NewGuid().ToString("N");
                codes[code] = provider + "|" + q.QueryString["client_id"] + "|" + q.QueryString["redirect_uri"];
                a.StatusCode = 302;
                a.RedirectLocation = q.QueryString["redirect_uri"] + "?code=" + code + "&state=" + Uri.EscapeDataString(q.QueryString["state"]);
            }
            else if (path.EndsWith("/token"))
            {
                Dictionary<string, string> form = Form(body);
                string client = provider == "discord" ? clients.DiscordClientId + clients.DiscordClientSecret : clients.GoogleClientId + clients.GoogleClientSecret;
                string code = form["code"], issued;
                if (!codes.TryGetValue(code, out issued) || issued != provider + "|" + form["client_id"] + "|" + form["redirect_uri"]
                    || client != form["client_id"] + form["client_secret"] || form["grant_type"] != "authorization_code")
                {
                    Json(a, 400, F("error", "invalid_grant"), F("error_description", "Unknown or used authorization code."));
                    return;
                }
                codes.Remove(code);
                string access = Guid.NewGuid().ToString("N");
                if (provider == "discord")
                {
                    tokens[access] = "discord|" + DiscordId;
                    Json(a, 200, F("access_token", access), F("token_type", "Bearer"));
                    return;
                }
                // Google signs its ID tokens, but this stub builds an unsigned token with alg none
                // and an empty signature part.
                string id = Jwt(F("sub", GoogleSub), F("email", "ann@example.test"));
                tokens[id] = "google|" + GoogleSub;
                // Google's token response also carries expires_in and token_type, but this stub
                // returns only the access token and the ID token.
                Json(a, 200, F("access_token", access), F("id_token", id));
            }
            else if (path == "/discord/me")
            {
                string who;
                string bearer = (q.Headers["Authorization"] ?? "").Replace("Bearer ", "");
                if (tokens.TryGetValue(bearer, out who) && who.StartsWith("discord|")) { Json(a, 200, F("id", DiscordId), F("email", DiscordEmail)); }
                else { Json(a, 401, F("message", "401: Unauthorized"), F("code", 0)); }
            }
            else if (q.HttpMethod == "POST" && path == "/cloud" + DarlinCloudClient.LoginPath)
            {
                var doc = JsonRead.Parse(body);
                string who, p = JsonRead.Value(doc, "provider");
                if (!tokens.TryGetValue(JsonRead.Value(doc, "token") ?? "", out who) || !who.StartsWith(p + "|")
                    || (p == "discord" && JsonRead.Value(doc, "discord_id") != DiscordId))
                {
                    Json(a, 401, F("code", "invalid_token"), F("message", RefusedMessage));
                    return;
                }
                string user = "darlin-" + who.Substring(p.Length + 1);
                LastRegistration = doc;
                Json(a, 200, F("status", users.Add(user) ? "created" : "existing"), F("token", Jwt(F("sub", user))));
            }
            else
            {
                a.StatusCode = 404;
            }
        }

        private static KeyValuePair<string, object> F(string k, object v) => new KeyValuePair<string, object>(k, v);

        private static Dictionary<string, string> Form(string body)
        {
            var form = new Dictionary<string, string> { { "code", "" }, { "client_id", "" }, { "client_secret", "" }, { "redirect_uri", "" }, { "grant_type", "" } };
            foreach (string pair in body.Split('&'))
            {
                string[] kv = pair.Split('=');
                if (kv.Length == 2) { form[WebUtility.UrlDecode(kv[0])] = WebUtility.UrlDecode(kv[1]); }
            }
            return form;
        }

        private static string Jwt(params KeyValuePair<string, object>[] claims)
        {
            Func<string, string> b64 = s => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return b64("{\"alg\":\"none\"}") + "." + b64(JsonLine.Object(claims)) + ".";
        }

        private static void Json(HttpListenerResponse a, int status, params KeyValuePair<string, object>[] fields)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonLine.Object(fields));
            a.StatusCode = status;
            a.ContentType = "application/json";
            a.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
