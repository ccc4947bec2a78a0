using Common.Constants;
using SharedLib.Config;

namespace SharedLib.Auth;

/// <summary>
/// Sign-in providers for the Personal licence (authorisation code with PKCE). Addresses and
/// client id come from the <c>OAuth:{Provider}:*</c> settings, with the public defaults.
/// </summary>
public static class OAuthConfig
{
    public sealed class Provider
    {
        private readonly string _settingsPrefix;

        internal Provider(string name, string authUrl, string tokenUrl, string clientId, string[] scopes)
        {
            _settingsPrefix = "OAuth:" + name + ":";
            AuthUrl = AppConfig.Get(_settingsPrefix + "AuthUrl") ?? authUrl;
            TokenUrl = AppConfig.Get(_settingsPrefix + "TokenUrl") ?? tokenUrl;
            ClientId = AppConfig.Get(_settingsPrefix + "ClientId") ?? clientId;
            Scopes = scopes;
        }

        public string AuthUrl { get; }
        public string TokenUrl { get; }
        public string ClientId { get; }
        public string[] Scopes { get; }

        /// <summary>The client secret when the settings hold one; PKCE needs none.</summary>
        public string? GetClientSecret() => AppConfig.Get(_settingsPrefix + "ClientSecret");
    }

    /// <summary>Built from the current settings on each read, so a changed setting takes effect.</summary>
    public static IReadOnlyDictionary<string, Provider> Providers => new Dictionary<string, Provider>(StringComparer.OrdinalIgnoreCase)
    {
        ["google"] = new Provider("Google",
            "https://accounts.google.com/o/oauth2/v2/auth",
            "https://oauth2.googleapis.com/token",
            OAuthConstants.DesktopClientId,
            new[] { "openid", "email", "profile" }),
    };
}
