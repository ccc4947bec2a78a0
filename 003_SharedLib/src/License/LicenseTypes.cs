using System.Text.Json.Serialization;

namespace SharedLib.License;

/// <summary>Decision of <see cref="HeadlessLicenseGate.Evaluate(bool, string)"/>.</summary>
public enum HeadlessGateDecision
{
    Allow,
    RefusePersonalHeadless,
    RefuseUnknownHeadless,
}

/// <summary>The <c>data</c> element of the licence server's validation answer.</summary>
public sealed class LicenseValidationResponse
{
    [JsonPropertyName("isValid")] public bool IsValid { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("orgId")] public string? OrgId { get; set; }
    [JsonPropertyName("orgRegion")] public string? OrgRegion { get; set; }
    [JsonPropertyName("orgProvisioningStatus")] public string? OrgProvisioningStatus { get; set; }
    [JsonPropertyName("authToken")] public string? AuthToken { get; set; }
}
