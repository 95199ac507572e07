namespace FendeTor.Common.Login
{
    /// <summary>
    /// Outcome of one login attempt. Port is the loopback port the flow listened on and ElapsedMs
    /// the time the attempt took; both are 0 when no flow ran.
    /// </summary>
    internal sealed class LoginResult
    {
        internal LoginProvider Provider;
        internal bool Succeeded;
        internal LoginFailure Failure;
        internal string Code = "";
        internal string Detail = "";
        internal string SessionToken;
        internal string UserId;
        /// <summary>Set only when the browser could not be opened.</summary>
        internal string AuthorizeUrl;
        internal int Port;
        internal int ElapsedMs;

        internal static LoginResult Success(LoginProvider provider, string sessionToken, string userId, int port, int elapsedMs)
            => new LoginResult { Provider = provider, Succeeded = true, SessionToken = sessionToken, UserId = userId, Port = port, ElapsedMs = elapsedMs };

        internal static LoginResult Fail(LoginProvider provider, LoginFailure failure, string code, string detail, int port, int elapsedMs)
            => new LoginResult { Provider = provider, Failure = failure, Code = code ?? "", Detail = detail ?? "", Port = port, ElapsedMs = elapsedMs };

        /// <summary>One log line per attempt; the session token is never written.</summary>
        internal string LogLine()
        {
            return "[Login] result provider=" + (Provider == LoginProvider.Discord ? "discord" : "google")
                + " succeeded=" + (Succeeded ? "1" : "0")
                + " failure=" + Failure
                + " code=" + Code
                + " detail=" + Detail
                + " user_id=" + UserId
                + " port=" + Port
                + " elapsed_ms=" + ElapsedMs;
        }
    }
}
