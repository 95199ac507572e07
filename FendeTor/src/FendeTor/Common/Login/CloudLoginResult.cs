/*
 * Carries the outcome of a Cloud email login as plain fields built by two factories.
 */
namespace FendeTor.Common.Login
{
    // Classified result of a successful/unsuccessful Cloud email-login exchange.
    internal sealed class CloudLoginResult
    {
        internal bool Ok;
        internal LoginFailure Failure;
        internal string Code;
        internal string Message;
        internal string Status;
        internal string Token;
        internal string UserId;

        internal static CloudLoginResult Success(string status, string token, string userId)
            => new CloudLoginResult { Ok = true, Status = status, Token = token, UserId = userId };

        /// <summary>
        /// Ok stays false and Token and UserId stay null. Code and Message become empty strings
        /// rather than null. Success leaves Failure at its default value.
        /// </summary>
        internal static CloudLoginResult Fail(LoginFailure failure, string code, string message)
            => new CloudLoginResult { Failure = failure, Code = code ?? "", Message = message ?? "" };
    }
}
