using System.ComponentModel.DataAnnotations;

namespace Common.Models;

public class ValidateLicenseRequest
{
    [Required]
    public string LicenseKey { get; set; } = string.Empty;
    public string? OrgId { get; set; }        // Reserved for future multi-org
    public string? RequestId { get; set; }    // Idempotency / tracing
    public string? DeviceId { get; set; }     // Optional binding
    public string? UserEmail { get; set; }    // For auto-binding login
    public string? Hostname { get; set; }     // Device hostname for inventory
    public string? Username { get; set; }     // Windows username/SAM account
}
