/*
 * Registers a provider token with the cloud and turns the HTTP outcome into a CloudLoginResult.
 * LoginAsync builds the JSON body, posts it with a fresh HttpClient, and reads the answer. It then
 * sorts the outcome three ways: network failures, non-2xx answers (a cloud error only when the
 * answer has a code), and 2xx answers. A 2xx answer counts only when both a token and a user id
 * can be found. EnsureTls12 is static so LoginFlow can call it before its own provider requests.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using SellaNo.Installer;

namespace FendeTor.Common.Login
{
    /// <summary>
    /// Registers a provider token with DARLIN Cloud: one JSON POST to {base}/api/installer/login
    /// with provider, token, discord_id, email and device. A 2xx answer carries status, token and
    /// optionally user_id; any other answer carries code and message.
    /// </summary>
    internal sealed class DarlinCloudClient
    {
        internal const string LoginPath = "/api/installer/login";

        private readonly string cloudBaseUrl;
        private readonly IList<KeyValuePair<string, object>> deviceInfo;

        internal DarlinCloudClient(string cloudBaseUrl, IList<KeyValuePair<string, object>> deviceInfo)
        {
            this.cloudBaseUrl = cloudBaseUrl;
            this.deviceInfo = deviceInfo;
        }

        /// <summary>Matches the CloudLogin delegate.</summary>
        internal async Task<CloudLoginResult> LoginAsync(LoginProvider provider, string providerToken, string discordId, string email)
        {
            // Runs before every post, so the process can reach endpoints that need TLS 1.2.
            EnsureTls12();
            // Any provider other than Discord is sent as "google". The device list is nested as
            // its own object under "device".
            string body = JsonLine.Object(new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("provider", provider == LoginProvider.Discord ? "discord" : "google"),
                new KeyValuePair<string, object>("token", providerToken),
                new KeyValuePair<string, object>("discord_id", discordId),
                new KeyValuePair<string, object>("email", email),
                new KeyValuePair<string, object>("device", deviceInfo)
            });
            int status;
            string answer;
            try
            {
                // A new HttpClient is made and disposed per call; nothing is shared between
                // logins.
                using (HttpClient client = new HttpClient())
                using (HttpResponseMessage response = await client.PostAsync(cloudBaseUrl + LoginPath,
                    new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false))
                {
                    // The status is kept before the using block ends, because the response is
                    // disposed there.
                    status = (int)response.StatusCode;
                    answer = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return CloudLoginResult.Fail(LoginFailure.NetworkError, "", ex.GetType().Name + ": " + ex.Message);
            }

            XElement doc = JsonRead.Parse(answer);
            // For example, 401 with a code in the body becomes CloudError with that code and
            // message. 502 with no code becomes InvalidResponse with code "HTTP_502".
            if (status < 200 || status > 299)
            {
                string code = JsonRead.Value(doc, "code");
                // An error answer without the cloud's code is not the cloud's answer.
                return string.IsNullOrEmpty(code)
                    ? CloudLoginResult.Fail(LoginFailure.InvalidResponse, "HTTP_" + status, "")
                    : CloudLoginResult.Fail(LoginFailure.CloudError, code, JsonRead.Value(doc, "message"));
            }
            string token = JsonRead.Value(doc, "token");
            string userId = JsonRead.Value(doc, "user_id");
            // When the answer has no user_id, the subject is read from the returned token instead,
            // so a 2xx answer with only a token can still succeed.
            if (string.IsNullOrEmpty(userId)) { userId = JwtClaims.Subject(token); }
            // A success needs both values. A 2xx answer missing either is reported as
            // InvalidResponse with the HTTP status as its code.
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(userId))
            {
                return CloudLoginResult.Fail(LoginFailure.InvalidResponse, "HTTP_" + status, "");
            }
            return CloudLoginResult.Success(JsonRead.Value(doc, "status"), token, userId);
        }

        /// <summary>Adds TLS 1.2 to the enabled protocols; the others stay as they are.</summary>
        internal static void EnsureTls12()
        {
            // The bitwise OR keeps whatever protocols were already enabled and only adds TLS 1.2.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
    }
}
