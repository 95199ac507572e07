/*
 * Runs one browser login from start to finish and reports it as a LoginResult while raising
 * StateChanged at each stage. RunAsync opens a loopback listener on a free port, opens the
 * authorize page, and waits for the first request or for the timeout or cancellation. It then
 * answers the browser, checks state and error, and exchanges the code at the provider's token
 * endpoint (for Discord it also reads the user). The provider token goes to the injected
 * CloudLogin delegate. Every exit passes through Done, so listeners see exactly one Succeeded or
 * Failed, and the listener is closed in every case.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SellaNo.Installer;

namespace FendeTor.Common.Login
{
    /// <summary>
    /// Browser login (OAuth authorization code with a loopback redirect): listen on 127.0.0.1,
    /// open the provider's authorize page, take the code from the redirect, exchange it for the
    /// provider token and register that token with the cloud.
    /// </summary>
    internal sealed class LoginFlow
    {
        /// <summary>
        /// Client ids and secrets for both providers; the provider chosen per run picks which pair
        /// is used.
        /// </summary>
        private readonly OAuthClientConfig config;
        private readonly LoginEndpoints endpoints;
        private readonly Func<string, bool> openBrowser;
        /// <summary>
        /// Registers the provider token; DarlinCloudClient.LoginAsync has this shape.
        /// </summary>
        private readonly CloudLogin cloudLogin;
        /// <summary>
        /// How long to wait for the browser redirect once the authorize page has been opened.
        /// </summary>
        private readonly TimeSpan timeout;
        private readonly string successHtml;

        internal LoginFlow(OAuthClientConfig config, LoginEndpoints endpoints, Func<string, bool> openBrowser,
            CloudLogin cloudLogin, TimeSpan timeout, string successHtml)
        {
            this.config = config;
            this.endpoints = endpoints;
            this.openBrowser = openBrowser;
            this.cloudLogin = cloudLogin;
            this.timeout = timeout;
            this.successHtml = successHtml;
        }

        /// <summary>Raised on whatever thread the flow continues on, not necessarily the UI thread.</summary>
        internal event Action<LoginState> StateChanged;

        internal async Task<LoginResult> RunAsync(LoginProvider provider, CancellationToken cancel)
        {
            // Measures the whole attempt; the elapsed milliseconds go into every result, success
            // or failure.
            Stopwatch clock = Stopwatch.StartNew();
            bool discord = provider == LoginProvider.Discord;
            // The local Fail captures this variable, not its value. Results therefore carry the
            // chosen port once FreePort has returned, and 0 if FreePort itself failed.
            int listenPort = 0;
            LoginResult Fail(LoginFailure failure, string code, string detail)
                => Done(LoginResult.Fail(provider, failure, code, detail, listenPort, (int)clock.ElapsedMilliseconds));

            HttpListener listener = new HttpListener();
            try
            {
                try
                {
                    // The port is picked, then bound by HttpListener. A failure at either step is
                    // reported as PortUnavailable.
                    listenPort = FreePort();
                    listener.Prefixes.Add("http://127.0.0.1:" + listenPort + "/");
                    listener.Start();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is SocketException)
                {
                    return Fail(LoginFailure.PortUnavailable, "", ex.Message);
                }

                // The same string must be sent again in the token exchange, where providers
                // compare it with the redirect_uri of the authorize request.
                string redirectUri = "http://127.0.0.1:" + listenPort + "/";
                // A fresh random value per attempt. It is compared with the redirect's state
                // below, so a redirect not started by this attempt is rejected.
                string state = Guid.NewGuid().ToString("N");
                string authorizeUrl = (discord ? endpoints.DiscordAuthorize : endpoints.GoogleAuthorize)
                    + "?response_type=code"
                    + "&client_id=" + Uri.EscapeDataString(discord ? config.DiscordClientId : config.GoogleClientId)
                    + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                    + "&scope=" + Uri.EscapeDataString(discord ? "identify email" : "openid email")
                    + "&state=" + state;
                // The wait starts before the browser opens. The first request of any path under
                // the prefix is taken as the redirect.
                Task<HttpListenerContext> redirect = listener.GetContextAsync();
                // When the browser cannot be opened, the URL is returned on the result so the
                // caller can show it to the user.
                if (!openBrowser(authorizeUrl))
                {
                    LoginResult failed = Fail(LoginFailure.BrowserLaunchFailed, "", "");
                    failed.AuthorizeUrl = authorizeUrl;
                    return failed;
                }
                Raise(LoginState.WaitingBrowser);

                // Cancelling the token ends the delay early, so the delay finishes first either on
                // cancel or on timeout. The token is checked to tell the two apart.
                if (await Task.WhenAny(redirect, Task.Delay(timeout, cancel)).ConfigureAwait(false) != redirect)
                {
                    return cancel.IsCancellationRequested
                        ? Fail(LoginFailure.UserCancelled, "", "")
                        : Fail(LoginFailure.Timeout, "", "");
                }
                HttpListenerContext context = await redirect.ConfigureAwait(false);
                NameValueCollection query = context.Request.QueryString;
                // The browser gets the same page before any check runs, so it sees that page even
                // when the login then fails.
                byte[] html = Encoding.UTF8.GetBytes(successHtml ?? "");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentLength64 = html.Length;
                context.Response.OutputStream.Write(html, 0, html.Length);
                context.Response.Close();

                // A missing or different state ends the attempt as TokenExchangeFailed with code
                // "state_mismatch".
                if (query["state"] != state) { return Fail(LoginFailure.TokenExchangeFailed, "state_mismatch", ""); }
                string error = query["error"];
                // The provider sends access_denied when the user declines on its page; this counts
                // as a user cancel, not an error.
                if (error == "access_denied") { return Fail(LoginFailure.UserCancelled, error, query["error_description"]); }
                // Any other error, or a redirect without a code, fails. The code is the provider's
                // error, or "missing_code" when the redirect had no error parameter.
                if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(query["code"]))
                {
                    return Fail(LoginFailure.TokenExchangeFailed, error ?? "missing_code", query["error_description"]);
                }

                Raise(LoginState.ExchangingCode);
                // Raises TLS 1.2 before the provider calls, the same way DarlinCloudClient does
                // before its post.
                DarlinCloudClient.EnsureTls12();
                // discordId and email stay null for Google and are passed to the cloud as null.
                string token, discordId = null, email = null;
                using (HttpClient http = new HttpClient())
                {
                    var exchange = new HttpRequestMessage(HttpMethod.Post, discord ? endpoints.DiscordToken : endpoints.GoogleToken)
                    {
                        Content = new FormUrlEncodedContent(new Dictionary<string, string>
                        {
                            { "grant_type", "authorization_code" },
                            { "code", query["code"] },
                            { "redirect_uri", redirectUri },
                            { "client_id", discord ? config.DiscordClientId : config.GoogleClientId },
                            { "client_secret", discord ? config.DiscordClientSecret : config.GoogleClientSecret }
                        })
                    };
                    // SendAsync disposes the request and returns the status with the parsed body
                    // even for error statuses.
                    var (status, answer) = await SendAsync(http, exchange, cancel).ConfigureAwait(false);
                    // Google's id_token names the user to the cloud; Discord's access token is read with DiscordMe.
                    token = JsonRead.Value(answer, discord ? "access_token" : "id_token");
                    // Integer division groups the status: 200 and 204 give 2 and pass, while 302
                    // gives 3 and fails. A 2xx answer without the token fails too.
                    if (status / 100 != 2 || string.IsNullOrEmpty(token))
                    {
                        return Fail(LoginFailure.TokenExchangeFailed,
                            JsonRead.Value(answer, "error") ?? "HTTP_" + status, JsonRead.Value(answer, "error_description"));
                    }
                    if (discord)
                    {
                        // Discord's access token alone does not identify the user, so the user's
                        // id and email are fetched with it.
                        var me = new HttpRequestMessage(HttpMethod.Get, endpoints.DiscordMe);
                        me.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        var (meStatus, user) = await SendAsync(http, me, cancel).ConfigureAwait(false);
                        discordId = JsonRead.Value(user, "id");
                        email = JsonRead.Value(user, "email");
                        // A Discord login needs the user id; without it the attempt fails with the
                        // HTTP status as code.
                        if (meStatus / 100 != 2 || string.IsNullOrEmpty(discordId))
                        {
                            return Fail(LoginFailure.TokenExchangeFailed, "HTTP_" + meStatus, JsonRead.Value(user, "message"));
                        }
                    }
                }

                Raise(LoginState.Registering);
                // On success, the cloud's session token and user id replace the provider token in
                // the result. On failure, the cloud's failure kind, code and message are passed on
                // unchanged.
                CloudLoginResult cloud = await cloudLogin(provider, token, discordId, email).ConfigureAwait(false);
                return cloud.Ok
                    ? Done(LoginResult.Success(provider, cloud.Token, cloud.UserId, listenPort, (int)clock.ElapsedMilliseconds))
                    : Fail(cloud.Failure, cloud.Code, cloud.Message);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                return Fail(LoginFailure.UserCancelled, "", "");
            }
            catch (HttpRequestException ex)
            {
                return Fail(LoginFailure.NetworkError, "", ex.Message);
            }
            finally
            {
                // Runs on every exit, including the port failure and the early returns. Any
                // pending redirect wait is ended with it.
                listener.Close();
            }
        }

        /// <summary>
        /// Raises the final state that matches the result. Every result RunAsync returns goes
        /// through here.
        /// </summary>
        private LoginResult Done(LoginResult result)
        {
            Raise(result.Succeeded ? LoginState.Succeeded : LoginState.Failed);
            return result;
        }

        /// <summary>
        /// Listeners run on the caller's current thread, which after an awaited step may be a pool
        /// thread.
        /// </summary>
        private void Raise(LoginState state)
        {
            StateChanged?.Invoke(state);
        }

        /// <summary>
        /// Gives back the status code and the parsed body whatever the status; callers judge both.
        /// </summary>
        private static async Task<(int, XElement)> SendAsync(HttpClient http, HttpRequestMessage request, CancellationToken cancel)
        {
            using (request)
            using (HttpResponseMessage response = await http.SendAsync(request, cancel).ConfigureAwait(false))
            {
                return ((int)response.StatusCode, JsonRead.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false)));
            }
        }

        // HttpListener cannot take port 0, so a free port is found with a TcpListener first.
        private static int FreePort()
        {
            // Binding port 0 lets the OS choose a free loopback port. The port is read and the
            // probe released, so HttpListener can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int free = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return free;
        }
    }
}
