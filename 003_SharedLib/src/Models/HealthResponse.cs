/*
 * Plain JSON contracts bound by System.Text.Json through JsonPropertyName: HealthResponse nests
 * HealthClients, HealthEnvironment and HealthKeyVault (which nests HealthKeyVaultSecret), while
 * ServiceDiscoveryResponse stands alone. Nullable members stay null when their key is absent, but
 * non-nullable bools become false, so only the nullable ones separate a missing key from an
 * explicit false.
 */
using System;
using System.Text.Json.Serialization;

namespace SharedLib.Models
{
    // Versioned /health contract. env + keyVault are optional, so
    // responses that emit only status/clients still deserialize.
    public class HealthResponse
    {
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("clients")] public HealthClients? Clients { get; set; }
        [JsonPropertyName("env")] public HealthEnvironment? Env { get; set; }
        [JsonPropertyName("keyVault")] public HealthKeyVault? KeyVault { get; set; }
        [JsonPropertyName("quick")] public bool? Quick { get; set; }
    }

    public class HealthClients
    {
        [JsonPropertyName("centralConfigured")] public bool CentralConfigured { get; set; }
        [JsonPropertyName("telemetryConfigured")] public bool TelemetryConfigured { get; set; }
    }

    public class HealthEnvironment
    {
        /// <summary>
        /// Each upper-case setting name maps to a bool, so this object carries only true or false
        /// per setting, never the setting's value.
        /// </summary>
        [JsonPropertyName("KEY_VAULT_URL")] public bool KeyVaultUrl { get; set; }
        [JsonPropertyName("CENTRAL_STORAGE_ACCOUNT_NAME")] public bool CentralStorageAccountName { get; set; }
        [JsonPropertyName("TELEMETRY_STORAGE_ACCOUNT_NAME")] public bool TelemetryStorageAccountName { get; set; }
    }

    public class HealthKeyVault
    {
        [JsonPropertyName("configured")] public bool Configured { get; set; }
        /// <summary>
        /// Reachable and Status are nullable, so an omitted probe result stays null instead of
        /// reading as false or 0.
        /// </summary>
        [JsonPropertyName("reachable")] public bool? Reachable { get; set; }
        [JsonPropertyName("secret")] public HealthKeyVaultSecret? Secret { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("errorType")] public string? ErrorType { get; set; }
        [JsonPropertyName("status")] public int? Status { get; set; }
    }

    public class HealthKeyVaultSecret
    {
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("exists")] public bool? Exists { get; set; }
    }

    // Versioned /discover/service response.
    public class ServiceDiscoveryResponse
    {
        [JsonPropertyName("apiEndpoint")] public string? ApiEndpoint { get; set; }
        [JsonPropertyName("version")] public string? Version { get; set; }
        /// <summary>
        /// Read from a JSON date string; a value System.Text.Json cannot parse as DateTime makes
        /// the whole deserialization throw.
        /// </summary>
        [JsonPropertyName("lastUpdated")] public DateTime? LastUpdated { get; set; }
        [JsonPropertyName("region")] public string? Region { get; set; }
    }
}
