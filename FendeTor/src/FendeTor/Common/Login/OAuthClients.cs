namespace FendeTor.Common.Login
{
    /// <summary>
    /// The OAuth clients this build logs in with. Their ids and secrets are not part of this
    /// source tree, so they are empty here and every provider reports NotConfigured.
    /// </summary>
    internal static class OAuthClients
    {
        internal static readonly OAuthClientConfig Config = new OAuthClientConfig
        {
            GoogleClientId = "",
            GoogleClientSecret = "",
            DiscordClientId = "",
            DiscordClientSecret = ""
        };

        /// <summary>True when the provider's client id and secret are both present.</summary>
        internal static bool IsConfigured(LoginProvider provider)
        {
            return provider == LoginProvider.Discord
                ? !string.IsNullOrEmpty(Config.DiscordClientId) && !string.IsNullOrEmpty(Config.DiscordClientSecret)
                : !string.IsNullOrEmpty(Config.GoogleClientId) && !string.IsNullOrEmpty(Config.GoogleClientSecret);
        }
    }
}
