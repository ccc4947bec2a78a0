namespace SharedLib.Platform;

/// <summary>
/// An activation the UI has validated, handed to the service (IPC <c>AssertLicense</c>), which
/// validates it again before it stores it. Business activations carry the key, Personal ones
/// the account.
/// </summary>
public sealed class LicenseBootstrapAssertion
{
    public string? LicenseKey { get; set; }
    public string? UserEmail { get; set; }
    public DateTime? ExpiryUtc { get; set; }
    public string? OrgId { get; set; }
    public string? AuthToken { get; set; }

    public (bool Valid, string? Reason) Validate()
    {
        var hasKey = !string.IsNullOrWhiteSpace(LicenseKey);
        var hasEmail = !string.IsNullOrWhiteSpace(UserEmail);
        if (hasKey == hasEmail)
        {
            return (false, "An activation carries either a licence key or an account, not both or neither.");
        }

        if (hasEmail && !UserEmail!.Contains('@'))
        {
            return (false, "The account is not an e-mail address.");
        }

        if (string.IsNullOrWhiteSpace(AuthToken))
        {
            return (false, "The activation carries no device token from the licence server.");
        }

        if (ExpiryUtc is { } expiry && expiry <= DateTime.UtcNow)
        {
            return (false, "The licence has expired.");
        }

        return (true, null);
    }
}
