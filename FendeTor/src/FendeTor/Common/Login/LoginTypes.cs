/*
 * Internal types for provider login: progress states, failure reasons, the supported providers,
 * and the signature of the asynchronous cloud call that completes a login.
 */
using System.Threading;
using System.Threading.Tasks;
using SellaNo.Shared;

namespace FendeTor.Common.Login
{
    internal enum LoginState
    {
        Idle,
        WaitingBrowser,
        ExchangingCode,
        Registering,
        Succeeded,
        Failed
    }

    internal enum LoginFailure
    {
        /// <summary>
        /// None is value 0, so an unassigned LoginFailure reads as no failure.
        /// </summary>
        None,
        UserCancelled,
        Timeout,
        BrowserLaunchFailed,
        PortUnavailable,
        TokenExchangeFailed,
        NetworkError,
        CloudError,
        InvalidResponse,
        NotConfigured
    }

    internal enum LoginProvider
    {
        Google,
        Discord
    }

    internal delegate Task<CloudLoginResult> CloudLogin(LoginProvider provider, string providerToken, string discordId, string email);
}
