/*
 * Groups the Google and Discord client id and secret pairs separately from the endpoint set. The
 * endpoints are plain mutable fields with default values, so each one can be overridden per
 * instance.
 */
namespace FendeTor.Common.Login
{
    // OAuth client settings and endpoints for the login providers.
    internal sealed class OAuthClientConfig
    {
        internal string GoogleClientId;
        internal string GoogleClientSecret;
        internal string DiscordClientId;
        internal string DiscordClientSecret;
    }

    internal sealed class LoginEndpoints
    {
        internal string GoogleAuthorize = "https://accounts.google.com/o/oauth2/v2/auth";
        internal string GoogleToken = "https://oauth2.googleapis.com/token";
        internal string DiscordAuthorize = "https://discord.com/oauth2/authorize";
        internal string DiscordToken = "https://discord.com/api/oauth2/token";
        internal string DiscordMe = "https://discord.com/api/users/@me";
    }
}
