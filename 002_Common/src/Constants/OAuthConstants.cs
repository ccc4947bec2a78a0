namespace Common.Constants;

public static class OAuthConstants
{
    // Web OAuth Client ID (extension/browser redirect)
    public const string WebClientId = "YOUR_WEB_CLIENT_ID.apps.googleusercontent.com";

    // Device OAuth Client ID (Azure Key Vault stored, use this for --operation device)
    public const string DesktopClientId = "YOUR_DESKTOP_CLIENT_ID.apps.googleusercontent.com";
    // Keep this desktop secret Base64-encoded instead of plain text.
    public const string DesktopClientSecretBase64 = "YOUR_DESKTOP_CLIENT_SECRET_BASE64";
    public const string ResponseType = "code";
    public const string AccessType = "offline";
    public const string ClientSecretKeyVaultName = "GoogleOAuthClientSecret";
    public const string TestRedirectUri = "http://127.0.0.1:8081/tests";

    public static readonly string[] DefaultScopes =
    {
        "openid",
        "https://www.googleapis.com/auth/userinfo.email",
        "https://www.googleapis.com/auth/userinfo.profile"
    };

    /// <summary>
    /// Allowed redirect URIs for OAuth (whitelist).
    /// Must match the URIs configured on the Google Cloud Console OAuth 2.0 client.
    /// Server-side validation ensures redirect_uri values are from this whitelist.
    /// </summary>
    public static readonly string[] AuthorizedRedirectUris =
    {
        "https://api.vendor.example/api/v1/oauth/callback",
        "https://console.vendor.example/",
        "https://vendor.example/",
        "https://www.vendor.example/",
        "http://localhost:8080/",
        "http://127.0.0.1:8080/",
        "http://localhost:8081/tests",
        "http://127.0.0.1:8081/tests"
    };
}
