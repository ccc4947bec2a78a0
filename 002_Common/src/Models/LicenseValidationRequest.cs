namespace Common.Models;

/// <summary>Body of a Personal licence validation; sent with camel-case names.</summary>
public class LicenseValidationRequest
{
    public string? DeviceId { get; set; }
    public string? DeviceName { get; set; }
    public string? LicenseType { get; set; }
    public string? GoogleToken { get; set; }
    public string? MagiCode { get; set; }
    public string? OrgId { get; set; }
    public string? OrgRegion { get; set; }
}
