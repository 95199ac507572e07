/*
 * Runs LoginFlow end to end against a LoginStub that serves both the OAuth provider endpoints and
 * the cloud, with a scripted delegate in place of the browser. Browse starts a background
 * HttpClient task that requests the authorize URL without following redirects. It lets the test
 * edit the Location, then fetches the edited URL, which reaches the flow's loopback listener; the
 * page returned is kept in browserPage. Run builds the flow with a DarlinCloudClient, or a
 * replacement delegate, and records every StateChanged value. Two further tests cover
 * PreinstallSession's variable parsing and how it keeps a login across retries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using FendeTor.Common.Login;
using SellaNo.Installer;
using Xunit;

namespace FendeTor.Tests
{
    public sealed class LoginTests : IDisposable
    {
        private const string Html = "<p>You can close this window.</p>";
        private static readonly OAuthClientConfig Clients = new OAuthClientConfig
        {
            GoogleClientId = "google-id", GoogleClientSecret = "google-secret",
            DiscordClientId = "discord-id", DiscordClientSecret = "discord-secret"
        };
        /// <summary>
        /// The port is probed first, then the stub binds it.
        /// </summary>
        private readonly LoginStub stub = new LoginStub(FreePort(), Clients);
        private readonly PreinstallSession session;
        private readonly List<LoginState> states = new List<LoginState>();
        private Task<string> browserPage;

        public LoginTests()
        {
            // Only the cloud base URL variable gets an answer, and it points the session at the
            // stub. Every other variable reads as null.
            session = new PreinstallSession(n => n == PreinstallSession.CloudBaseUrlVariable ? stub.CloudUrl : null);
        }

        public void Dispose()
        {
            stub.Dispose();
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // A browser that follows the provider's redirect, after `change` has edited it.
        private bool Browse(string url, Func<string, string> change)
        {
            browserPage = Task.Run(async () =>
            {
                // AllowAutoRedirect is off so the redirect's Location can be read and edited.
                // UseProxy is off so loopback requests go out directly.
                using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }))
                {
                    HttpResponseMessage redirect = await http.GetAsync(url);
                    return await http.GetStringAsync(change(redirect.Headers.Location.AbsoluteUri));
                }
            });
            // Returning true reports a launched browser while the fetch goes on in the background.
            // The "no browser" row returns false instead.
            return true;
        }

        private Task<LoginResult> Run(LoginProvider provider, Func<string, bool> browser, CloudLogin cloud = null,
            int timeoutMs = 20000, CancellationToken cancel = default(CancellationToken))
        {
            var flow = new LoginFlow(Clients, stub.Endpoints, browser,
                cloud ?? new DarlinCloudClient(session.CloudBaseUrl, session.DeviceInfo()).LoginAsync,
                TimeSpan.FromMilliseconds(timeoutMs), Html);
            // The list is locked because the flow may raise StateChanged from another thread while
            // the test thread reads it later.
            flow.StateChanged += s => { lock (states) { states.Add(s); } };
            return flow.RunAsync(provider, cancel);
        }

        [Theory]
        [InlineData(false, LoginStub.GoogleSub, null, null)]
        [InlineData(true, LoginStub.DiscordId, LoginStub.DiscordId, LoginStub.DiscordEmail)]
        public async Task Login_RegistersTheProviderUserWithTheCloud(bool discord, string providerUser, string discordId, string email)
        {
            LoginResult r = await Run(discord ? LoginProvider.Discord : LoginProvider.Google, url => Browse(url, l => l));

            Assert.True(r.Succeeded, r.LogLine());
            // The user id is the provider's user id with a fixed prefix.
            Assert.Equal("darlin-" + providerUser, r.UserId);
            // The session token is a JWT whose subject claim equals the user id.
            Assert.Equal(r.UserId, JwtClaims.Subject(r.SessionToken));
            Assert.True(r.Port > 0);
            Assert.Equal(Html, await browserPage);
            Assert.Equal("WaitingBrowser ExchangingCode Registering Succeeded", string.Join(" ", states));
            // A Google registration sends neither discord_id nor email (both read as null). A
            // Discord registration sends both.
            Assert.Equal(discordId, JsonRead.Value(stub.LastRegistration, "discord_id"));
            Assert.Equal(email, JsonRead.Value(stub.LastRegistration, "email"));
            // The registration's nested device object carries the session's install run id.
            Assert.Equal(session.InstallRunId,
                JsonRead.Value(JsonRead.Child(stub.LastRegistration, "device"), "install_run_id"));
        }

        /// <summary>
        /// Each row rewrites part of the redirect query. A forged code is refused at token exchange
        /// with invalid_grant. A prepended error=access_denied counts as a user cancel. A forged
        /// state fails with state_mismatch. None of these reaches registration.
        /// </summary>
        [Theory]
        [InlineData("code=", "code=forged", nameof(LoginFailure.TokenExchangeFailed), "invalid_grant", "Unknown or used authorization code.")]
        [InlineData("code=", "error=access_denied&code=", nameof(LoginFailure.UserCancelled), "access_denied", "")]
        [InlineData("state=", "state=forged", nameof(LoginFailure.TokenExchangeFailed), "state_mismatch", "")]
        public async Task Redirect_RefusedOrForgedFailsBeforeRegistering(string part, string replacement, string failure, string code, string detail)
        {
            LoginResult r = await Run(LoginProvider.Discord, url => Browse(url, l => l.Replace(part, replacement)));

            Assert.Equal(failure, r.Failure.ToString());
            Assert.Equal(code, r.Code);
            Assert.Equal(detail, r.Detail);
            // The browser still receives the closing page on failure.
            Assert.Equal(Html, await browserPage);
            Assert.DoesNotContain(LoginState.Registering, states);
            Assert.Equal(LoginState.Failed, states.Last());
        }

        [Theory]
        [InlineData("forged", nameof(LoginFailure.CloudError), "invalid_token", LoginStub.RefusedMessage)]
        [InlineData("/nowhere", nameof(LoginFailure.InvalidResponse), "HTTP_404", "")]
        [InlineData("closed", nameof(LoginFailure.NetworkError), "", null)]
        public async Task Cloud_FailureIsKeptWithItsCodeAndMessage(string cause, string failure, string code, string detail)
        {
            // "closed" uses a newly probed port that nothing listens on. "/nowhere" is appended to
            // the cloud URL so the call gets a 404. "forged" keeps the stub's URL.
            string cloudUrl = cause == "closed" ? "http://127.0.0.1:" + FreePort() : stub.CloudUrl + (cause == "forged" ? "" : cause);
            var cloud = new DarlinCloudClient(cloudUrl, session.DeviceInfo());

            LoginResult r = await Run(LoginProvider.Google, url => Browse(url, l => l),
                (p, token, id, mail) => cloud.LoginAsync(p, cause == "forged" ? token + "x" : token, id, mail));

            Assert.Equal(failure, r.Failure.ToString());
            Assert.Equal(code, r.Code);
            // A null detail means the message is not compared; the network error row passes null.
            if (detail != null) { Assert.Equal(detail, r.Detail); }
            Assert.Equal("WaitingBrowser ExchangingCode Registering Failed", string.Join(" ", states));
        }

        [Theory]
        [InlineData("timeout", nameof(LoginFailure.Timeout))]
        [InlineData("cancel", nameof(LoginFailure.UserCancelled))]
        [InlineData("no browser", nameof(LoginFailure.BrowserLaunchFailed))]
        public async Task NoRedirect_FailsWithItsCause(string cause, string failure)
        {
            var cancel = new CancellationTokenSource();
            // The browser delegate cancels the token before returning for "cancel" and reports a
            // failed launch for "no browser". "timeout" gets only 300 ms, and none of the three
            // ever produces a redirect.
            LoginResult r = await Run(LoginProvider.Discord,
                url => { if (cause == "cancel") { cancel.Cancel(); } return cause != "no browser"; },
                timeoutMs: cause == "timeout" ? 300 : 20000,
                cancel: cancel.Token);

            Assert.Equal(failure, r.Failure.ToString());
            Assert.Equal(LoginState.Failed, states.Last());
            // Only the browser-launch failure keeps the authorize URL.
            if (cause != "no browser") { Assert.Null(r.AuthorizeUrl); return; }
            // The redirect_uri is the percent-encoded loopback URL with the listener's port and a
            // trailing slash.
            string redirect = Uri.EscapeDataString("http://127.0.0.1:" + r.Port + "/");
            Assert.StartsWith(stub.Endpoints.DiscordAuthorize + "?response_type=code&client_id=discord-id&redirect_uri=" + redirect + "&scope=", r.AuthorizeUrl);
            Assert.Contains("&state=", r.AuthorizeUrl);
        }

        [Fact]
        public void Session_LaneFromDebugUpdaterUrlAndCloudFromOverride()
        {
            var vars = new Dictionary<string, string>
            {
                { PreinstallSession.DebugUpdaterUrlVariable, "https://updates.example/Updater/MSI/" },
                { PreinstallSession.CloudBaseUrlVariable, " http://127.0.0.1:8/ " }
            };

            var s = new PreinstallSession(n => vars[n]);

            // An updater URL path of "/Updater/MSI/" selects the Msi lane. The override is trimmed
            // of spaces and its trailing slash.
            Assert.Equal((InstallLane.Msi, "http://127.0.0.1:8"), (s.Lane, s.CloudBaseUrl));
        }

        [Fact]
        public void Session_KeepsAnEarlierRegistrationAfterAFailedRetry()
        {
            var s = new PreinstallSession(n => n == PreinstallSession.DebugUpdaterUrlVariable ? "https://updates.example/x" : null);

            // A failure with no earlier success leaves the session unregistered.
            s.ApplyLogin(LoginResult.Fail(LoginProvider.Google, LoginFailure.Timeout, "", "", 1, 2));
            Assert.False(s.Registered);
            s.ApplyLogin(LoginResult.Success(LoginProvider.Discord, "session", "user-1", 1, 2));
            // A later failure does not overwrite the Discord success recorded before it.
            s.ApplyLogin(LoginResult.Fail(LoginProvider.Google, LoginFailure.CloudError, "c", "m", 1, 2));

            Assert.True(s.Registered);
            Assert.Equal("discord", s.LoginType);
            Assert.Equal("user-1", s.UserId);
            Assert.Equal("session", s.SessionToken);
            // Validate yields null for a handoff record built from the kept login.
            Assert.Null(HandoffWriter.Validate(new HandoffRecord
            {
                Lane = s.Lane, UserId = s.UserId, LoginType = s.LoginType, SessionToken = s.SessionToken,
                InstallRunId = s.InstallRunId, PcKey = s.PcKey
            }));
        }
    }
}
