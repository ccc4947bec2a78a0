using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Common.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SharedLib.DataTables.Diag;
using SharedLib.Database;
using SharedLib.Helpers;
using SharedLib.Network;
using SharedLib.Security;

namespace SharedLib.Telemetry;

/// <summary>
/// Heartbeat/registration and config manager (Hardened Cloud-First).
/// Heartbeat-driven device state machine (ACTIVE/REMOVED/UNKNOWN).
/// Writes device state metadata during heartbeat updates.
/// </summary>
public sealed class HeartbeatClient
{
    private readonly ILogger _logger;
    private readonly IApiEndpointProvider _apiProvider;
    private System.Action<string, string, string>? _trackCommandCallback;

    // Config cache owners
    private HeartbeatResponse.ConfigBlob? _cachedConfig;
    private DateTimeOffset _cacheExpiry;

    // Device state tracking (from heartbeat response)
    private string? _deviceState;
    private int _heartbeatIntervalSeconds = 300; // Default, updated from heartbeat response
    private const int HeartbeatIntervalMinSeconds = 60;
    private const int HeartbeatIntervalMaxSeconds = 3600;
    private bool _telemetryEnabled = true; // Default, updated from heartbeat response
    private int _consecutiveFailures;

    // Track command execution results for ACK in next heartbeat
    private List<Common.Models.CommandExecutionAck> _pendingCommandAcks = new();

    // Track auth token persistence (CACHE-FIRST pattern like telemetry SAS)
    private string? _lastStoredAuthToken;

    // Track commands from last heartbeat for command dispatch
    private List<Common.Models.DeviceCommand> _lastCommands = new();

    // Config signature tracking (cloud-driven config change detection)
    private volatile string? _lastAppliedConfigSignature;

    // Compliance config version tracking (cloud push via heartbeat)
    private volatile string? _complianceConfigVersion;

    /// <summary>
    /// Current compliance config version from the last heartbeat.
    /// Sent as ComplianceConfigVersion in each heartbeat request.
    /// </summary>
    public string? ComplianceConfigVersion => _complianceConfigVersion;

    // Org policy config version — sent as PolicyConfigVersion in each heartbeat request
    private volatile string? _policyConfigVersion;

    /// <summary>
    /// Current org policy config version from the last heartbeat.
    /// Sent as PolicyConfigVersion in each heartbeat request.
    /// </summary>
    public string? PolicyConfigVersion => _policyConfigVersion;

    /// <summary>
    /// Callback invoked when a new policy config is received from heartbeat.
    /// </summary>
    public System.Action<string>? OnPolicyConfigUpdated { get; set; }

    /// <summary>
    /// Clears the compliance config version so the next heartbeat always re-fetches.
    /// </summary>
    public void ResetComplianceConfigVersion()
    {
        _complianceConfigVersion = null;
        try
        {
            using var conn = DatabaseFactory.CreateApplicationConnection();
            // Ensure overload resolution avoids ambiguity for nullable long target fields
            MetaData.UpdateValue("ComplianceConfig_Version", conn, (long?)null, "");
            MetaData.UpdateValue("ComplianceConfig_Json", conn, (long?)null, "");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[HeartbeatClient] Failed to clear compliance config from metadata");
        }
    }

    /// <summary>
    /// Updates telemetry pipeline health counters for heartbeat transport.
    /// </summary>
    /// <param name="consecutiveTelemetryUploadFailures">Consecutive failed telemetry uploads since last success.</param>
    public void UpdateTelemetryHealth(int consecutiveTelemetryUploadFailures)
    {
        _consecutiveTelemetryUploadFailures = consecutiveTelemetryUploadFailures < 0
            ? 0
            : consecutiveTelemetryUploadFailures;
    }

    /// <summary>Consecutive telemetry upload failures (populated via UpdateTelemetryHealth).</summary>
    private volatile int _consecutiveTelemetryUploadFailures;

    public HeartbeatClient(ILogger logger, IApiEndpointProvider apiProvider, System.Action<string, string, string>? trackCommandCallback = null)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(apiProvider);
        _logger = logger;
        _apiProvider = apiProvider;
        _trackCommandCallback = trackCommandCallback;

        // Restore last known compliance config version from metadata so heartbeat-based
        // config refresh continues working on agent restart (before first heartbeat in this session).
        try
        {
            using var conn = DatabaseFactory.CreateApplicationConnection();
            var (_, cachedCompVer) = MetaData.GetValue("ComplianceConfig_Version", conn);
            if (!string.IsNullOrWhiteSpace(cachedCompVer))
            {
                _complianceConfigVersion = cachedCompVer;
            }

            // Restore last known policy config version from metadata (survives agent restart)
            var (_, cachedPolicyVer) = MetaData.GetValue("OrgPolicy_Version", conn);
            if (!string.IsNullOrWhiteSpace(cachedPolicyVer))
            {
                _policyConfigVersion = cachedPolicyVer;
            }

            // Restore last known config signature from metadata (survives agent restart)
            var (_, cachedSignature) = MetaData.GetValue("LastAppliedConfigSignature", conn);
            if (!string.IsNullOrWhiteSpace(cachedSignature))
            {
                _lastAppliedConfigSignature = cachedSignature;
            }

            // Restore the persisted failure count so the next successful heartbeat resets a stored Failed status.
            _consecutiveFailures = (int)(MetaData.GetValue("Heartbeat_FailureCount", conn).IntValue ?? 0);

            // Restore last known heartbeat interval from metadata before the first live heartbeat response arrives.
            var (_, cachedInterval) = MetaData.GetValue("Device_HeartbeatInterval", conn);
            if (!string.IsNullOrWhiteSpace(cachedInterval)
                && int.TryParse(cachedInterval, out var parsedInterval)
                && parsedInterval > 0)
            {
                _heartbeatIntervalSeconds = ClampHeartbeatInterval(parsedInterval);
            }
        }
        catch
        {
            // Non-critical — fall back to session-only tracking.
        }
    }

    /// <summary>
    /// Update the track command callback. Used for deferred initialization
    /// where the callback needs to be created with dependencies not available at construction time.
    /// </summary>
    public void SetTrackCommandCallback(System.Action<string, string, string> callback)
    {
        _trackCommandCallback = callback;
    }

    /// <summary>
    /// Set command execution results to be sent in next heartbeat
    /// Called by orchestrator after executing commands from heartbeat response
    /// </summary>
    public void SetCommandExecutionResults(List<Common.Models.CommandExecutionAck> results)
    {
        _pendingCommandAcks = results?.ToList() ?? new List<Common.Models.CommandExecutionAck>();
        _logger.LogInformation("[HeartbeatClient] Queued {AckCount} command ACKs for next heartbeat", _pendingCommandAcks.Count);
    }

    /// <summary>
    /// Gets the current device state (ACTIVE, REMOVED, UNKNOWN, or null if not set)
    /// </summary>
    public string? DeviceState => _deviceState;
    
    /// <summary>
    /// Gets the current heartbeat interval in seconds (from last heartbeat response)
    /// </summary>
    public int HeartbeatIntervalSeconds => _heartbeatIntervalSeconds;
    
    /// <summary>
    /// Gets whether telemetry is enabled (from last heartbeat response)
    /// </summary>
    public bool TelemetryEnabled => _telemetryEnabled;

    /// <summary>
    /// Invalidates the cached telemetry SAS configuration so the next heartbeat refreshes it.
    /// </summary>
    public void InvalidateTelemetrySas(string reason)
    {
        _cachedConfig = null;
        ClearTelemetrySasMetadata("AuthFailed", reason);
        _logger.LogWarning("[HeartbeatClient] Telemetry SAS invalidated: {Reason}", reason);
    }

    /// <summary>
    /// True if the local cache has a non-expired config and SAS URLs are valid (not mock/empty).
    /// </summary>
    public bool HasValidConfig =>
        _cachedConfig is not null &&
        DateTimeOffset.UtcNow < _cacheExpiry.AddMinutes(-2) &&
        HasValidSasUrls(_cachedConfig);

    /// <summary>
    /// Gets the current cached config blob from the last successful heartbeat response.
    /// </summary>
    public HeartbeatResponse.ConfigBlob? CurrentConfig => _cachedConfig;

    /// <summary>
    /// POST /api/v1/devices/{deviceId}/heartbeat with enhanced command processing and configuration handoff.
    /// </summary>
    public async Task<bool> RefreshAsync(string orgId, string deviceId, string clientVersion, CancellationToken ct)
    {
        try
        {
            var baseUrl = await _apiProvider.GetApiBaseUrlAsync(ct);
            _logger.LogDebug("[HeartbeatClient] Starting heartbeat/registration for device {DeviceId}", "****");

            return await SendHeartbeatAsync(baseUrl, orgId, deviceId, clientVersion, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[HeartbeatClient] Heartbeat/registration failed");
            IncrementHeartbeatFailure($"Refresh exception: {ex.Message}");
            await _apiProvider.InvalidateCacheAsync();
            return false;
        }
    }

    private async Task<bool> SendHeartbeatAsync(string baseUrl, string orgId, string deviceId, string clientVersion, CancellationToken ct)
    {
        try
        {
            var url = $"{baseUrl}/api/v1/devices/{deviceId}/heartbeat";
            _logger.LogDebug("[HeartbeatClient] Sending heartbeat to {Url}", url);

            // Retrieve persisted auth token from metadata (if previously stored from heartbeat response)
            string? authTokenForRequest = null;

            try
            {
                using var conn = DatabaseFactory.CreateApplicationConnection();
                authTokenForRequest = SecureMetadata.GetValueSecure("Device_AuthToken", conn).TextValue;
                if (!string.IsNullOrWhiteSpace(authTokenForRequest))
                {
                    _logger.LogDebug("[HeartbeatClient] Including persisted auth token in heartbeat request");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[HeartbeatClient] Failed to read auth token from metadata");
            }

            _logger.LogDebug("[HeartbeatClient] Heartbeat request prep - DeviceId: {DeviceId}, HasAuthToken: {HasAuthToken}",
                deviceId ?? "(null)", !string.IsNullOrEmpty(authTokenForRequest));

            // RECOVERY: If auth token is missing, set device state to UNKNOWN to trigger license validation
            // This breaks the infinite retry loop when a device has lost its JWT token
            if (string.IsNullOrWhiteSpace(authTokenForRequest))
            {
                _logger.LogWarning("[HeartbeatClient] AuthToken missing - triggering license validation flow for recovery");

                try
                {
                    using var conn = DatabaseFactory.CreateApplicationConnection();
                    // Clear the invalid token metadata
                    SecureMetadata.UpdateValueSecure("Device_AuthToken", conn, "", (long?)null);
                    // Set state to UNKNOWN so the next cycle attempts license validation
                    MetaData.UpdateValue("Device_State", conn, (long?)null, "UNKNOWN");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[HeartbeatClient] Failed to set recovery state after missing AuthToken");
                }

                _logger.LogInformation("[HeartbeatClient] Heartbeat blocked - device marked for license re-validation");
                return false;
            }

        // Build heartbeat request with command execution results (if any queued)
        var lastScanStart = MetaData.GetLastScanStartTime();
        var lastScanEnd = MetaData.GetLastScanEndTime();
        var prevScanEnd = MetaData.GetPrevScanEndTime();
        DateTimeOffset? lastScanStartUtc = lastScanStart == DateTime.MinValue ? null : new DateTimeOffset(lastScanStart, TimeSpan.Zero);
        DateTimeOffset? lastScanEndUtc = lastScanEnd == DateTime.MinValue ? null : new DateTimeOffset(lastScanEnd, TimeSpan.Zero);
        DateTimeOffset? prevScanEndUtc = prevScanEnd == DateTime.MinValue ? null : new DateTimeOffset(prevScanEnd, TimeSpan.Zero);

        if (lastScanStartUtc.HasValue && lastScanEndUtc.HasValue && lastScanEndUtc.Value < lastScanStartUtc.Value)
        {
            _logger.LogDebug("[HeartbeatClient] Scan in progress: LastScanStart={LastScanStart} > LastScanEnd={LastScanEnd}. Reporting LastScanEnd=null", 
                lastScanStartUtc.Value, lastScanEndUtc.Value);
            lastScanEndUtc = null;
        }

        var lastUpdateSource = GetMetadataTextValue("Update_LastUpdateSource");
        var updaterLastCheckUtc = GetMetadataDateTimeOffsetValue("Update_LastCheckUtc");
        var lastUpdateStatus = GetMetadataTextValue("Update_LastStatus");
        var lastUpdateTargetVersion = GetMetadataTextValue("Update_LastTargetVersion");
        var lastUpdateError = GetMetadataTextValue("Update_LastError");
        var lastUpdateAttemptUtc = GetMetadataDateTimeOffsetValue("Update_LastAttemptUtc");
        var patchRebootPending = GetMetadataBoolValue("Patch_RebootPending");
        var patchRebootPendingSinceUtc = GetMetadataDateTimeOffsetValue("Patch_RebootPendingSinceUtc");
        var patchLastAttemptUtc = GetMetadataDateTimeOffsetValue("Patch_LastAttemptUtc");
        var patchLastResult = GetMetadataTextValue("Patch_LastResult");
        var patchNextWindowUtc = GetMetadataDateTimeOffsetValue("Patch_NextWindowUtc");

        var patchStatus = new HeartbeatPatchStatus
        {
            RebootPending = patchRebootPending,
            RebootPendingSinceUtc = patchRebootPendingSinceUtc,
            LastPatchAttemptUtc = patchLastAttemptUtc,
            LastPatchResult = patchLastResult,
            NextPatchWindowUtc = patchNextWindowUtc
        };

        var heartbeatRequest = new HeartbeatRequest
        {
            DeviceId = deviceId,
            AuthToken = authTokenForRequest,  // SEND TOKEN: Backend requires this for heartbeat validation
            ClientVersion = clientVersion,
            Fqdn = System.Net.Dns.GetHostName(),
            RegionHint = "eastus",
            LastScanStart = lastScanStartUtc,
            LastScanEnd = lastScanEndUtc,
            PrevScanEnd = prevScanEndUtc,
            LastScanTime = lastScanEndUtc ?? lastScanStartUtc,
            InstalledAppCount = null,  // Not yet collected
            CveCount = null,           // Not yet collected
            MachineName = Environment.MachineName,
            OperatingSystem = GetFriendlyOsString(),
            OSVersion = Environment.OSVersion.Version.ToString(),
            Architecture = GetProcessArchitectureString(),
            LastUpdateSource = lastUpdateSource,
            UpdaterLastCheckUtc = updaterLastCheckUtc,
            LastUpdateStatus = lastUpdateStatus,
            LastUpdateTargetVersion = lastUpdateTargetVersion,
            LastUpdateError = lastUpdateError,
            LastUpdateAttemptUtc = lastUpdateAttemptUtc,
            PatchStatus = patchStatus,
            RebootPending = patchRebootPending,
            RebootPendingSinceUtc = patchRebootPendingSinceUtc,
            LastPatchAttemptUtc = patchLastAttemptUtc,
            LastPatchResult = patchLastResult,
            NextPatchWindowUtc = patchNextWindowUtc,
            CommandExecutionResults = _pendingCommandAcks.Count > 0 ? _pendingCommandAcks : null,
            SupportedCommandTypes = SupportedCommandTypes,  // Agent now supports all command types
            TelemetryStatus = GetTelemetryStatusJson(),     // Per-type last-success telemetry breakdown
            ComplianceConfigVersion = _complianceConfigVersion,  // Cloud-pushed compliance config version
            PolicyConfigVersion = _policyConfigVersion,          // Org-pushed policy config version
            ConfigSignature = _lastAppliedConfigSignature,       // Enables cloud config delta push
            // Protocol Versioning
            ProtocolVersion = 2,
            // Telemetry pipeline health transport
            ConsecutiveTelemetryUploadFailures = _consecutiveTelemetryUploadFailures,
            // Operator-chosen release ring (null when not set)
            ConfiguredRing = GetMetadataTextValue("Update_Ring")
        };

        // Log enhanced heartbeat request with command results (if any)
        if (_pendingCommandAcks.Count > 0)
        {
            _logger.LogInformation("[HeartbeatClient] Including {AckCount} command ACKs in heartbeat request", _pendingCommandAcks.Count);
            foreach (var ack in _pendingCommandAcks)
            {
                _logger.LogDebug("[HeartbeatClient] ACK: CommandId={CommandId}, Type={Type}, Status={Status}",
                    ack.CommandId, ack.CommandType, ack.Status);
            }
        }

        var content = new StringContent(
            JsonSerializer.Serialize(heartbeatRequest),
            System.Text.Encoding.UTF8,
            "application/json");

        var httpReq = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = content
        };
        httpReq.Headers.TryAddWithoutValidation("Accept", "application/json");

        // Heartbeat must NOT use SAS authentication.
        // A brand-new device has no SAS URLs yet -- requiring SAS for heartbeat
        // creates a chicken-and-egg problem: device can't register without SAS,
        // but SAS is only issued from heartbeat/registration response.
        // Heartbeat is allowed without SAS so the device can register itself.
        var rawResult = await NetworkManager.SendAsync(httpReq, ct);

        if (!rawResult.Success)
        {
            _logger.LogWarning("[HeartbeatClient] Heartbeat failed: {Code} {Err}", rawResult.StatusCode, rawResult.Error);
            _logger.LogDebug("[HeartbeatClient] Heartbeat failure details - StatusCode: {StatusCode}, Error: {Error}, HasResponseBody: {HasBody}",
                rawResult.StatusCode, rawResult.Error ?? "(null)", !string.IsNullOrEmpty(rawResult.ResponseBody));
            IncrementHeartbeatFailure($"HTTP {rawResult.StatusCode}: {rawResult.Error ?? "(no error)"}");
            return false;
        }

        // CLEAR PENDING ACKs: Clear local list after successful send to prevent re-sending on next heartbeat
        _pendingCommandAcks = new List<Common.Models.CommandExecutionAck>();
        var heartbeatResponseSummary = BuildHeartbeatResponseLogSummary(rawResult.ResponseBody);
        _logger.LogInformation("[HeartbeatClient] Heartbeat API response: Status={StatusCode}, {Summary}",
            rawResult.StatusCode, heartbeatResponseSummary);

        // Parse heartbeat response and extract configuration (CLOUD-FIRST configuration delivery)
        if (!string.IsNullOrEmpty(rawResult.ResponseBody))
        {
            _logger.LogDebug("[HeartbeatClient] Parsing heartbeat response: {Summary}", heartbeatResponseSummary);

            try
            {
                var response = JsonSerializer.Deserialize<SharedLib.Models.Api.ApiResponse<Common.Models.HeartbeatResponseV2>>(rawResult.ResponseBody);

                if (response?.Success == true && response.Data != null)
                {
                    // ENHANCED: Log complete heartbeat response including commands
                    _logger.LogDebug("[HeartbeatClient] Successfully parsed enhanced heartbeat response with {CommandCount} commands",
                        response.Data.Commands?.Count ?? 0);

                    // Handle enhanced heartbeat response with command dispatch
                    return HandleEnhancedHeartbeatResponse(response.Data);
                }
                else
                {
                    _logger.LogError("[HeartbeatClient] Server returned invalid response: Success={Success}, HasData={HasData}, CommandCount={CommandCount}",
                        response?.Success, response?.Data != null, response?.Data?.Commands?.Count ?? 0);
                    StoreSasFailureStatus($"Invalid server response: Success={response?.Success}, HasData={response?.Data != null}, CommandCount={response?.Data?.Commands?.Count ?? 0}");
                    IncrementHeartbeatFailure("Invalid server response structure");
                    return false;
                }
            }
            catch (JsonException jsonEx)
            {
                _logger.LogError(jsonEx, "[HeartbeatClient] Failed to deserialize heartbeat response: {Summary}", heartbeatResponseSummary);
                _deviceState = null;
                StoreSasFailureStatus($"JSON deserialization failed: {jsonEx.Message}");
                IncrementHeartbeatFailure($"JSON deserialization failed: {jsonEx.Message}");
                return false;
            }
        }
        else
        {
            _logger.LogError("[HeartbeatClient] Server returned empty response body");
            _deviceState = null; // Keep state machine with default logic
            IncrementHeartbeatFailure("Empty response body");
            return false;
        }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[HeartbeatClient] Exception during heartbeat");
            _deviceState = null;
            StoreSasFailureStatus($"Heartbeat exception: {ex.Message}");
            IncrementHeartbeatFailure($"Exception: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Handle enhanced heartbeat response with command dispatch.
    /// </summary>
    /// <returns>True if config/command payload was processed; false if response was malformed.</returns>
    private bool HandleEnhancedHeartbeatResponse(Common.Models.HeartbeatResponseV2 data)
    {
        // Pick the highest-priority Configuration command.
        var configCommand = data.Commands?
            .OrderByDescending(c => c.Priority)
            .FirstOrDefault(c => c.CommandType == "Configuration");

        if (configCommand is null)
        {
            return HandleHeartbeatResponseWithoutConfiguration(data);
        }

        // Extract configuration from command payload
        var payload = configCommand.Payload;
        try
        {
            var heartbeatIntervalSeconds = GetPayloadInt(payload, "heartbeatIntervalSeconds", 300);
            var clampedInterval = ClampHeartbeatInterval(heartbeatIntervalSeconds);
            if (clampedInterval != heartbeatIntervalSeconds)
            {
                _logger.LogWarning(
                    "[HeartbeatClient] Server-supplied heartbeat interval {Raw}s clamped to {Clamped}s (allowed range {Min}-{Max}s)",
                    heartbeatIntervalSeconds,
                    clampedInterval,
                    HeartbeatIntervalMinSeconds,
                    HeartbeatIntervalMaxSeconds);
            }
            _heartbeatIntervalSeconds = clampedInterval;

            _telemetryEnabled = GetPayloadBool(payload, "telemetryEnabled", false);
            var orgId = GetPayloadString(payload, "orgId");
            var licenseType = GetPayloadString(payload, "licenseType");

            var deviceId = GetPayloadString(payload, "deviceId") ?? data.DeviceId;

            // PERSIST SERVER-ISSUED AUTH TOKEN: Backend returns authToken for this device.
            // MUST persist it so all subsequent API calls succeed automatically.
            // DIAGNOSTIC: Log whether token field is present (no sensitive content logged)
            var authToken = data.AuthToken;

            if (!string.IsNullOrWhiteSpace(authToken))
            {
                _logger.LogInformation("[HeartbeatClient] Received auth token from Cloud");
            }
            else
            {
                _logger.LogWarning("[HeartbeatClient] No auth token provided in heartbeat response");
            }

            // Extract device state from heartbeat response (own field, not from payload)
            _deviceState = data.DeviceState;

            // Validate device state value — fallback to REMOVED for unexpected states
            if (!string.Equals(_deviceState, "ACTIVE", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(_deviceState, "REMOVED", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(_deviceState, "UNKNOWN", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("[HeartbeatClient] Received unexpected device state '{State}' - treating as REMOVED", _deviceState ?? "(null)");
                _deviceState = "REMOVED";
            }

            _logger.LogDebug("[HeartbeatClient] Processing heartbeat response - DeviceId: {DeviceId}, State: {State}", "****", _deviceState);

            _logger.LogInformation("[HeartbeatClient] Device config updated - State: {State}, Heartbeat: {Interval}s, Telemetry: {Enabled}, OrgId: {OrgId}, License: {License}",
                _deviceState, _heartbeatIntervalSeconds, _telemetryEnabled, orgId, licenseType);

            // APPLY ROTATED LICENSE KEY: Cloud may push a new license key; store it together
            // with the organization mapping so future calls use it.
            if (data.LicenseRotated)
            {
                if (!string.IsNullOrWhiteSpace(data.NewLicenseKey))
                {
                    try
                    {
                        using var conn = DatabaseFactory.CreateApplicationConnection();
                        SecureMetadata.UpdateValueSecure("LicenseKey", conn, data.NewLicenseKey, (long?)null);

                        if (!string.IsNullOrWhiteSpace(orgId))
                        {
                            MetaData.UpdateValue("License_OrgId", conn, (long?)null, orgId);
                            MetaData.UpdateValue("Device_OrgId", conn, (long?)null, orgId);
                        }

                        MetaData.UpdateValue("License", conn, (long?)null, "BUSINESS");

                        _logger.LogInformation("[HeartbeatClient] Applied rotated license key from server");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "[HeartbeatClient] Failed to store rotated license key in metadata");
                    }
                }
                else
                {
                    _logger.LogWarning("[HeartbeatClient] Server indicated license rotation but no NewLicenseKey was provided");
                }
            }

            // Store device state information in metadata for heartbeat tracking
            var deviceStateConfig = new DeviceStateConfig
            {
                DeviceId = deviceId,
                OrgId = orgId,
                LicenseType = licenseType,
                HeartbeatIntervalSeconds = _heartbeatIntervalSeconds,
                TelemetryEnabled = _telemetryEnabled,
                SasExpiryHours = GetPayloadDouble(payload, "sasExpiryHours", 6)
            };

            // Store device state + ALWAYS update AuthToken with cloud-issued value
            StoreDeviceStateInMetadata(deviceStateConfig, _deviceState, authToken);

            // Persist the most recent changelog RowKey the cloud acknowledged.
            if (!string.IsNullOrWhiteSpace(data.MaxChangelogRowKeyAcked))
            {
                try
                {
                    using var conn = DatabaseFactory.CreateApplicationConnection();
                    MetaData.UpdateValue("Heartbeat_MaxChangelogRowKeyAcked", conn, (long?)null, data.MaxChangelogRowKeyAcked);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "[HeartbeatClient] Failed to persist MaxChangelogRowKeyAcked");
                }
            }

            // CRITICAL: Check for UNKNOWN state - indicates invalid/missing AuthToken
            // This happens when device was deleted from cloud or AuthToken is invalid.
            if (_deviceState == "UNKNOWN")
            {
                _logger.LogWarning("[HeartbeatClient] Device state UNKNOWN - backend has no record of this device or AuthToken invalid");
                _logger.LogInformation("[HeartbeatClient] Triggering license validation using stored credentials");
                
                // Clear AuthToken and mark for license revalidation
                try
                {
                    using var conn = DatabaseFactory.CreateApplicationConnection();
                    SecureMetadata.UpdateValueSecure("Device_AuthToken", conn, "", (long?)null);
                    _lastStoredAuthToken = "";
                    _logger.LogInformation("[HeartbeatClient] Cleared invalid auth token - Device_State=UNKNOWN triggers re-validation");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[HeartbeatClient] Failed to clear auth token");
                }
                
                // Don't process further - let registration handler re-validate
                return false;
            }

            if (_deviceState == "REMOVED")
            {
                _logger.LogWarning("[HeartbeatClient] Device state REMOVED (blocked or deleted by admin) - clearing cached credentials and stopping");

                // Clear sensitive credentials but preserve DeviceId for diagnostics.
                try
                {
                    using var conn = DatabaseFactory.CreateApplicationConnection();
                    // Clear security-sensitive values
                    SecureMetadata.UpdateValueSecure("Device_AuthToken", conn, "", (long?)null);
                    SecureMetadata.UpdateValueSecure("LicenseKey", conn, "", (long?)null);
                    SecureMetadata.UpdateValueSecure("UserEmail", conn, "", (long?)null);
                    // Clear license fields
                    MetaData.UpdateValue("License", conn, (long?)null, "");
                    MetaData.UpdateValue("License_OrgId", conn, (long?)null, "");
                    MetaData.UpdateValue("Device_OrgId", conn, (long?)null, "");
                    // Set explicit REMOVED state so UI can display correct message
                    MetaData.UpdateValue("Device_State", conn, (long?)null, "REMOVED");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[HeartbeatClient] Failed to clear metadata after REMOVED state");
                }

                return false; // Skip further processing this cycle
            }

            // Enhanced SAS URL processing for telemetry uploads
            if (_telemetryEnabled && payload.ContainsKey("sasUrls"))
            {
                var sasResult = JsonSerializer.Deserialize<SasUrls>(
                    JsonSerializer.Serialize(payload["sasUrls"]));

                if (sasResult != null)
                {
                    var expiryHours = GetPayloadDouble(payload, "sasExpiryHours", 6);

                    // Store SAS URLs in metadata for status tracking
                    StoreSasStatusInMetadata(sasResult, expiryHours);

                    // Store real SAS URLs for telemetry uploader
                    _cachedConfig = new HeartbeatResponse.ConfigBlob
                    {
                        IngestMode = "Table",
                        SasExpiryUtc = DateTimeOffset.UtcNow.AddHours(expiryHours),
                        Sas = new HeartbeatResponse.SasBundle
                        {
                            Performance = sasResult.Performance,
                            Signals = sasResult.Signals
                        }
                    };
                    _cacheExpiry = _cachedConfig.SasExpiryUtc ?? DateTimeOffset.UtcNow.AddMinutes(30);

                    _logger.LogInformation("[HeartbeatClient] Stored real SAS URLs for telemetry");
                }
                else
                {
                    _logger.LogWarning("[HeartbeatClient] Failed to deserialize SAS URLs from payload");
                    StoreSasFailureStatus("Failed to deserialize SAS URLs from payload");
                }
            }
            else if (!_telemetryEnabled)
            {
                _logger.LogInformation("[HeartbeatClient] Telemetry disabled by server - no SAS URLs needed");
                _cachedConfig = null;
                ClearTelemetrySasMetadata("Disabled", "Telemetry disabled by server");
            }
            else
            {
                // Missing SAS URLs when telemetry is enabled = error, not default.
                // Treat as heartbeat failure so device will retry next cycle to get SAS URLs.
                // This prevents devices from operating with telemetryEnabled=true but no actual SAS credentials.
                _logger.LogWarning("[HeartbeatClient] Telemetry enabled but no SAS URLs provided by server");
                StoreSasFailureStatus("Telemetry enabled but no SAS URLs provided by server");
                IncrementHeartbeatFailure("Telemetry enabled but no SAS URLs");
                return false;  // Fail heartbeat - no config processed
            }
            
            _logger.LogDebug("[HeartbeatClient] Updated config cache - IngestMode: {IngestMode}, SasExpiry: {SasExpiry}",
                _cachedConfig?.IngestMode, _cachedConfig?.SasExpiryUtc);

            // COMPLIANCE CONFIG: Handle compliance config push from cloud.
            // The server sends complianceConfigVersion and complianceConfig in the heartbeat response payload.
            if (payload.TryGetValue("complianceConfigVersion", out var compVersionObj) &&
                payload.TryGetValue("complianceConfig", out var compConfigObj))
            {
                var compVersion = compVersionObj is JsonElement ecv ? ecv.GetString() : compVersionObj?.ToString();
                var compConfigJson = compConfigObj is JsonElement ecj ? ecj.GetString() : compConfigObj?.ToString();

                if (!string.IsNullOrWhiteSpace(compVersion) && !string.IsNullOrWhiteSpace(compConfigJson))
                {
                    try
                    {
                        using var conn = DatabaseFactory.CreateApplicationConnection();
                        MetaData.UpdateValue("ComplianceConfig_Json", conn, (long?)null, compConfigJson);
                        MetaData.UpdateValue("ComplianceConfig_Version", conn, (long?)null, compVersion);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "[HeartbeatClient] Failed to persist compliance config to metadata");
                    }

                    _complianceConfigVersion = compVersion;
                    _logger.LogInformation("[HeartbeatClient] Received updated compliance config (version={Version}, length={Length})",
                        compVersion, compConfigJson.Length);
                }
            }

            // ORG POLICY CONFIG: Handle org policy config push from cloud.
            // Server sends policyConfigVersion and policyConfig in the heartbeat response payload.
            if (payload.TryGetValue("policyConfigVersion", out var policyVersionObj) &&
                payload.TryGetValue("policyConfig", out var policyConfigObj))
            {
                var policyVersion = policyVersionObj is JsonElement epv ? epv.GetString() : policyVersionObj?.ToString();
                var policyConfigJson = policyConfigObj is JsonElement epj ? epj.GetString() : policyConfigObj?.ToString();

                if (!string.IsNullOrWhiteSpace(policyVersion) && !string.IsNullOrWhiteSpace(policyConfigJson))
                {
                    try
                    {
                        using var conn = DatabaseFactory.CreateApplicationConnection();
                        MetaData.UpdateValue("OrgPolicy_Json", conn, (long?)null, policyConfigJson);
                        MetaData.UpdateValue("OrgPolicy_Version", conn, (long?)null, policyVersion);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "[HeartbeatClient] Failed to persist policy config to metadata");
                    }

                    _policyConfigVersion = policyVersion;

                    // Notify subscribers of the new policy config
                    OnPolicyConfigUpdated?.Invoke(policyConfigJson);

                    _logger.LogInformation("[HeartbeatClient] Received updated policy config (version={Version})", policyVersion);
                }
            }

            // Store commands for orchestrator to consume
            if (data.Commands != null && data.Commands.Count > 0)
            {
                _lastCommands = new List<Common.Models.DeviceCommand>(data.Commands);
                _logger.LogInformation("[HeartbeatClient] Stored {CommandCount} commands from heartbeat response for orchestrator consumption",
                    _lastCommands.Count);

                foreach (var cmd in _lastCommands)
                {
                    _logger.LogDebug("[HeartbeatClient] Stored command: Id={CommandId}, Type={Type}, Priority={Priority}, RequiresAck={RequiresAck}", 
                        cmd.CommandId, cmd.CommandType, cmd.Priority, cmd.RequiresAck);
                }
            }
            else
            {
                _lastCommands.Clear();
                _logger.LogDebug("[HeartbeatClient] No commands in heartbeat response");
            }

            // Store config signature for next heartbeat request (cloud-driven config change detection)
            if (!string.IsNullOrWhiteSpace(data.ConfigSignature) && data.ConfigSignature != _lastAppliedConfigSignature)
            {
                _lastAppliedConfigSignature = data.ConfigSignature;
                try
                {
                    using var conn = DatabaseFactory.CreateApplicationConnection();
                    MetaData.UpdateValue("LastAppliedConfigSignature", conn, (long?)null, data.ConfigSignature);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[HeartbeatClient] Failed to persist LastAppliedConfigSignature");
                }
            }

            // NOTE: Commands will be executed by orchestrator on next cycle

            // Track ACK commands for later confirmation
            TrackCommandsRequiringAck(data.Commands);

            ResetHeartbeatFailure();
            _logger.LogInformation("[HeartbeatClient] Enhanced heartbeat successful - State: {State}", _deviceState);
            return true;
        }
        catch (Exception cmdEx)
        {
            _logger.LogError(cmdEx, "[HeartbeatClient] Failed to parse Configuration command payload");
            StoreSasFailureStatus($"Failed to parse payload: {cmdEx.Message}");
            IncrementHeartbeatFailure($"Payload parsing error: {cmdEx.Message}");
            _deviceState = null;
            return false;
        }
    }

    /// <summary>
    /// Handles a successful heartbeat response that carries no Configuration command.
    /// </summary>
    private bool HandleHeartbeatResponseWithoutConfiguration(Common.Models.HeartbeatResponseV2 data)
    {
        var commandCount = data.Commands?.Count ?? 0;
        _logger.LogWarning("[HeartbeatClient] Successful heartbeat response had no Configuration command (CommandCount={CommandCount}); preserving existing config and treating transport as successful", commandCount);

        // Device state is separate from Configuration delivery. A config-less heartbeat is valid only
        // when the device state is usable.
        _lastCommands.Clear();

        if (!string.IsNullOrWhiteSpace(data.DeviceState))
        {
            _deviceState = data.DeviceState;

            if (!string.Equals(_deviceState, "ACTIVE", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(_deviceState, "REMOVED", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(_deviceState, "UNKNOWN", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("[HeartbeatClient] Config-less heartbeat returned unexpected device state '{State}' - treating as REMOVED", _deviceState);
                _deviceState = "REMOVED";
            }
        }

        if (string.Equals(_deviceState, "UNKNOWN", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("[HeartbeatClient] Device state UNKNOWN in config-less heartbeat response");
            return false;
        }

        if (string.Equals(_deviceState, "REMOVED", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("[HeartbeatClient] Device state REMOVED in config-less heartbeat response");
            return false;
        }

        // Commands other than Configuration still go to the orchestrator, and those that need it are tracked for their ACK.
        _lastCommands = data.Commands?.ToList() ?? new List<Common.Models.DeviceCommand>();
        TrackCommandsRequiringAck(_lastCommands);

        ResetHeartbeatFailure();
        return true;
    }

    /// <summary>
    /// Hands each command that requires an ACK, with its payload as JSON, to the tracking callback.
    /// </summary>
    private void TrackCommandsRequiringAck(IEnumerable<Common.Models.DeviceCommand>? commands)
    {
        if (_trackCommandCallback == null || commands == null)
        {
            return;
        }

        foreach (var command in commands.Where(c => c.RequiresAck))
        {
            _trackCommandCallback(command.CommandId, command.CommandType, command.Payload is null ? "" : JsonSerializer.Serialize(command.Payload));
        }
    }

    private void StoreDeviceStateInMetadata(DeviceStateConfig config, string? state, string? authToken = null)
    {
        try
        {
            using var conn = DatabaseFactory.CreateApplicationConnection();

            // TRACKING: Detect changes to each field for optimized SQLite writes
            var cachedDeviceId = MetaData.GetValue("ConfirmedDeviceId", conn).TextValue;
            var cachedAuthToken = SecureMetadata.GetValueSecure("Device_AuthToken", conn).TextValue;
            var cachedState = MetaData.GetValue("Device_State", conn).TextValue;
            var cachedOrgId = MetaData.GetValue("Device_OrgId", conn).TextValue;
            var cachedLicenseType = MetaData.GetValue("Device_LicenseType", conn).TextValue;
            var cachedTelemetry = MetaData.GetValue("Device_TelemetryEnabled", conn).TextValue;
            var cachedHeartbeat = MetaData.GetValue("Device_HeartbeatInterval", conn).TextValue;
            var changesCount = 0;

            // Only write if changed: Device ID
            if (!string.IsNullOrWhiteSpace(config.DeviceId) && config.DeviceId != cachedDeviceId)
            {
                MetaData.UpdateValue("ConfirmedDeviceId", conn, (long?)null, config.DeviceId);
                _logger.LogDebug("[HeartbeatClient] Updated Cloud-confirmed DeviceId in metadata");

                // Cloud overrides local DeviceId authority.
                // This ensures the agent's local identity always matches what the cloud issued.
                var currentDeviceId = MetaData.GetValue("DeviceId", conn).TextValue;
                if (currentDeviceId != config.DeviceId)
                {
                    MetaData.UpdateValue("DeviceId", conn, (long?)null, config.DeviceId);
                    _logger.LogInformation("[HeartbeatClient] Cloud overrode local DeviceId: {Old} → {New}",
                        currentDeviceId, config.DeviceId);
                }

                changesCount++;
            }

            // ALWAYS write auth token if provided (no change-detection)
            if (!string.IsNullOrWhiteSpace(authToken))
            {
                SecureMetadata.UpdateValueSecure("Device_AuthToken", conn, authToken, (long?)null);
                _lastStoredAuthToken = authToken;
                _logger.LogInformation("[HeartbeatClient] Updated Cloud-issued auth token in metadata (ALWAYS write)");
                changesCount++;
            }
            else if (string.IsNullOrWhiteSpace(authToken) && !string.IsNullOrWhiteSpace(_lastStoredAuthToken))
            {
                // Backend does not always refresh the token on every heartbeat.
                // Retain the cached token for continued use.
                _logger.LogWarning("[HeartbeatClient] Server returned empty auth token - retaining cached token");
                // Do NOT write empty token; preserve cached value
            }

            // Only write if changed: state
            var newState = state ?? "unknown";
            if (newState != cachedState)
            {
                MetaData.UpdateValue("Device_State", conn, (long?)null, newState);
                changesCount++;
            }

            // Only write if changed: OrgId
            var newOrgId = config.OrgId ?? "";
            if (newOrgId != cachedOrgId)
            {
                MetaData.UpdateValue("Device_OrgId", conn, (long?)null, newOrgId);
                _logger.LogInformation("[HeartbeatClient] Updated Device_OrgId from heartbeat: {OrgId}", newOrgId);
                changesCount++;
            }

            // Only write if changed: License type
            var newLicenseType = config.LicenseType ?? "";
            if (newLicenseType != cachedLicenseType)
            {
                MetaData.UpdateValue("Device_LicenseType", conn, (long?)null, newLicenseType);
                changesCount++;
            }

            // Only write if changed: Telemetry enabled
            var newTelemetry = config.TelemetryEnabled.ToString();
            if (newTelemetry != cachedTelemetry)
            {
                MetaData.UpdateValue("Device_TelemetryEnabled", conn, (long?)null, newTelemetry);
                changesCount++;
            }

            // Only write if changed: Heartbeat interval
            var newHeartbeat = config.HeartbeatIntervalSeconds.ToString();
            if (newHeartbeat != cachedHeartbeat)
            {
                MetaData.UpdateValue("Device_HeartbeatInterval", conn, (long?)null, newHeartbeat);
                changesCount++;
            }

            // ALWAYS write: Last heartbeat time (to track activity, even if no config changes)
            MetaData.UpdateValue("Device_LastHeartbeat", conn, (long?)null, SharedLib.Helpers.DateTimeText.FormatUtc(DateTime.UtcNow));
            changesCount++;

            if (changesCount > 0)
            {
                _logger.LogDebug("[HeartbeatClient] Updated {Count} device state fields in metadata", changesCount);
            }
            else
            {
                _logger.LogDebug("[HeartbeatClient] No device state changes detected, skipped database writes");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[HeartbeatClient] Failed to store device state in metadata");
        }
    }

    /// <summary>
    /// Store SAS URL status and metadata in metadata table for heartbeat tracking.
    /// </summary>
    private void StoreSasStatusInMetadata(SasUrls sasResult, double expiryHours)
    {
        try
        {
            using var conn = DatabaseFactory.CreateApplicationConnection();
            var now = DateTimeOffset.UtcNow;
            var expiryTime = now.AddHours(expiryHours);

            var activeUrlCount = 0;
            if (!string.IsNullOrEmpty(sasResult.Performance)) activeUrlCount++;
            if (!string.IsNullOrEmpty(sasResult.Signals)) activeUrlCount++;

            var hasUrls = !string.IsNullOrEmpty(sasResult.Performance) &&
                         !string.IsNullOrEmpty(sasResult.Signals);

            // Update metadata with SAS status
            MetaData.UpdateValue("Telemetry_Sas_Status", conn, (long?)null, hasUrls ? "Valid" : "Empty");
            MetaData.UpdateValue("Telemetry_Sas_LastUpdated", conn, (long?)null, DateTimeText.FormatUtc(now.UtcDateTime));
            MetaData.UpdateValue("Telemetry_Sas_ValidUrls", conn, (long?)(hasUrls ? 1 : 0), null);
            MetaData.UpdateValue("Telemetry_Sas_UrlCount", conn, (long?)activeUrlCount, null);
            MetaData.UpdateValue("Telemetry_Sas_ExpiryUtc", conn, (long?)null, DateTimeText.FormatUtc(expiryTime.UtcDateTime));

            _logger.LogDebug("[HeartbeatClient] SAS status updated: {UrlCount} URLs available, expires: {Expiry}",
                activeUrlCount, expiryTime);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[HeartbeatClient] Failed to store SAS status in metadata");
            // Set error status in metadata for monitoring
            try
            {
                using var conn = DatabaseFactory.CreateApplicationConnection();
                MetaData.UpdateValue("Telemetry_Sas_Status", conn, (long?)null, "StorageError");
                MetaData.UpdateValue("Telemetry_Sas_LastError", conn, (long?)null, ex.Message);
                MetaData.UpdateValue("Telemetry_Sas_LastUpdated", conn, (long?)null, DateTimeText.FormatUtc(DateTime.UtcNow));
            }
            catch (Exception metaEx)
            {
                _logger.LogError(metaEx, "[HeartbeatClient] Failed to store SAS error status in metadata");
            }
        }
    }

    /// <summary>
    /// Track heartbeat failures for monitoring and debugging.
    /// </summary>
    private void StoreSasFailureStatus(string reason)
    {
        try
        {
            using var conn = DatabaseFactory.CreateApplicationConnection();
            var now = DateTimeOffset.UtcNow;

            MetaData.UpdateValue("Telemetry_Sas_Status", conn, (long?)null, "Failed");
            MetaData.UpdateValue("Telemetry_Sas_LastError", conn, (long?)null, reason);
            MetaData.UpdateValue("Telemetry_Sas_LastUpdated", conn, (long?)null, DateTimeText.FormatUtc(now.UtcDateTime));

            // Clear stale SAS URL count metadata so the failed state is reflected.
            MetaData.UpdateValue("Telemetry_Sas_ValidUrls", conn, (long?)0, null);
            MetaData.UpdateValue("Telemetry_Sas_UrlCount", conn, (long?)0, null);

            _logger.LogWarning("[HeartbeatClient] Stored SAS failure status in metadata: {Reason}", reason);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[HeartbeatClient] Failed to store SAS failure status in metadata");
        }
    }

    private void ClearTelemetrySasMetadata(string status, string reason)
    {
        try
        {
            using var conn = DatabaseFactory.CreateApplicationConnection();
            var now = DateTimeOffset.UtcNow;

            MetaData.UpdateValue("Telemetry_Sas_Status", conn, (long?)null, status);
            MetaData.UpdateValue("Telemetry_Sas_LastError", conn, (long?)null, reason);
            MetaData.UpdateValue("Telemetry_Sas_LastUpdated", conn, (long?)null, DateTimeText.FormatUtc(now.UtcDateTime));
            MetaData.UpdateValue("Telemetry_Sas_ValidUrls", conn, (long?)0, null);
            MetaData.UpdateValue("Telemetry_Sas_UrlCount", conn, (long?)0, null);
            MetaData.UpdateValue("Telemetry_Sas_ExpiryUtc", conn, (long?)null, string.Empty);
            MetaData.UpdateValue("Telemetry_Sas_Performance", conn, (long?)null, string.Empty);
            MetaData.UpdateValue("Telemetry_Sas_Signals", conn, (long?)null, string.Empty);
            MetaData.UpdateValue("Telemetry_IngestMode", conn, (long?)null, string.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[HeartbeatClient] Failed to clear telemetry SAS metadata");
        }
    }

    /// <summary>
    /// Validates that SAS URLs are real Azure SAS URLs, not mock/default values.
    /// Checks for presence and basic SAS URL format (contains .table.core.windows.net and sig= parameter).
    /// </summary>
    private static bool HasValidSasUrls(HeartbeatResponse.ConfigBlob? config)
    {
        if (config?.Sas == null)
            return false;

        // Check that required SAS URLs are present and look like real Azure SAS URLs
        var urls = new[] { config.Sas.Performance, config.Sas.Signals };

        foreach (var url in urls)
        {
            if (string.IsNullOrEmpty(url))
                return false;

            // Reject obviously mock URLs
            if (url.StartsWith("mock-sas-") || url.StartsWith("enhanced-sas-"))
                return false;

            // Check for minimal Azure Table Storage SAS URL format
            if (!url.StartsWith("https://") ||
                !url.Contains(".table.core.windows.net") ||
                !url.Contains("sig="))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Increments heartbeat failure count and stores error reason for diagnostics.
    /// </summary>
    private void IncrementHeartbeatFailure(string reason)
    {
        try
        {
            _consecutiveFailures = Math.Min(_consecutiveFailures + 1, 10);
            using var conn = DatabaseFactory.CreateApplicationConnection();
            MetaData.UpdateValue("Heartbeat_Status", conn, (long?)null, "Failed");
            MetaData.UpdateValue("Heartbeat_FailureCount", conn, (long?)_consecutiveFailures, null);
            MetaData.UpdateValue("Heartbeat_LastError", conn, (long?)null, reason);
            MetaData.UpdateValue("Heartbeat_LastUpdated", conn, (long?)null, DateTimeText.FormatUtc(DateTime.UtcNow));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[HeartbeatClient] Failed to persist heartbeat failure status");
        }
    }

    /// <summary>
    /// Resets heartbeat failure counter after successful heartbeat.
    /// </summary>
    private void ResetHeartbeatFailure()
    {
        try
        {
            if (_consecutiveFailures == 0)
                return;

            _consecutiveFailures = 0;
            using var conn = DatabaseFactory.CreateApplicationConnection();
            MetaData.UpdateValue("Heartbeat_Status", conn, (long?)null, "OK");
            MetaData.UpdateValue("Heartbeat_FailureCount", conn, (long?)0, null);
            MetaData.UpdateValue("Heartbeat_LastError", conn, (long?)null, "");
            MetaData.UpdateValue("Heartbeat_LastUpdated", conn, (long?)null, DateTimeText.FormatUtc(DateTime.UtcNow));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[HeartbeatClient] Failed to reset heartbeat failure status");
        }
    }

    private static int ClampHeartbeatInterval(int seconds)
    {
        if (seconds < HeartbeatIntervalMinSeconds)
            return HeartbeatIntervalMinSeconds;
        if (seconds > HeartbeatIntervalMaxSeconds)
            return HeartbeatIntervalMaxSeconds;
        return seconds;
    }

    /// <summary>
    /// Reports the OS architecture of the running process.
    /// RuntimeInformation.OSArchitecture returns the native OS architecture
    /// (e.g. Arm64 on ARM64 laptops, even when the process runs x64 under emulation).
    /// </summary>
    private static string GetProcessArchitectureString()
    {
        return RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            Architecture.X86 => "x86",
            Architecture.Arm => "arm",
            _ => "x64"
        };
    }

    /// <summary>
    /// Returns a user-friendly OS name combining edition, version number, and update revision.
    /// Uses Windows registry for edition/version and build information.
    /// Cached after the first call since neither value changes at runtime.
    /// Example: "Windows 11 Pro 24H2 (10.0.26100.4005)" or "Windows Server 2025"
    /// </summary>
    private static string? _cachedFriendlyOs;
    private static string GetFriendlyOsString()
    {
        if (_cachedFriendlyOs != null)
            return _cachedFriendlyOs;

        try
        {
            // On non-Windows, fall back to OS.VersionString which is already runtime-aware
            if (!OperatingSystem.IsWindows())
            {
                _cachedFriendlyOs = Environment.OSVersion.VersionString;
                return _cachedFriendlyOs;
            }

            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key == null)
            {
                _cachedFriendlyOs = Environment.OSVersion.VersionString;
                return _cachedFriendlyOs;
            }

            // Build number (major version): 10240 = 1507, 26100 = 24H2, etc.
            var buildStr = key.GetValue("CurrentBuildNumber") as string;
            _ = int.TryParse(buildStr, out var build);

            // UBR (Update Build Revision) - the patch level within a build
            var ubrStr = key.GetValue("UBR") as string ?? key.GetValue("UBR")?.ToString();
            _ = int.TryParse(ubrStr, out var ubr);

            // Feature/version display (e.g. "25H2", "24H2", "23H2")
            var displayVersion = key.GetValue("DisplayVersion") as string;

            // Edition
            var editionId = key.GetValue("EditionID") as string;
            var installType = key.GetValue("InstallationType") as string;

            // Product family from build number
            var family = build switch
            {
                >= 22000 => string.Equals(installType, "Server", StringComparison.OrdinalIgnoreCase)
                    ? "Windows Server 2025" : "Windows 11",
                >= 20348 => string.Equals(installType, "Server", StringComparison.OrdinalIgnoreCase)
                    ? "Windows Server 2022" : "Windows 10",
                >= 17763 => string.Equals(installType, "Server", StringComparison.OrdinalIgnoreCase)
                    ? "Windows Server 2019" : "Windows 10",
                >= 14393 => string.Equals(installType, "Server", StringComparison.OrdinalIgnoreCase)
                    ? "Windows Server 2016" : "Windows 10",
                >= 10240 => "Windows 10",
                _ => "Windows"
            };

            // Friendly edition names
            var edition = editionId switch
            {
                "Professional" => "Pro",
                "ProfessionalN" => "Pro N",
                "ProfessionalEducation" => "Pro Education",
                "ProfessionalWorkstation" => "Pro for Workstations",
                "Enterprise" => "Enterprise",
                "EnterpriseN" => "Enterprise N",
                "EnterpriseS" => "Enterprise LTSC",
                "Education" => "Education",
                "Core" or "Home" or "CoreSingleLanguage" or "CoreCountrySpecific" => "Home",
                "ServerStandard" => "Standard",
                "ServerDatacenter" => "Datacenter",
                null or "" => string.Empty,  // EditionID missing or empty
                _ => editionId  // Unknown edition - preserve it rather than dropping
            };

            // Assemble: "Windows 11 Pro 24H2 (10.0.26100.4005)"
            var sb = new System.Text.StringBuilder(family);
            if (edition.Length > 0)
                sb.Append(' ').Append(edition);
            if (!string.IsNullOrWhiteSpace(displayVersion))
                sb.Append(' ').Append(displayVersion);
            if (build > 0)
                sb.Append(" (10.0.").Append(build).Append('.').Append(ubr).Append(')');

            return _cachedFriendlyOs = sb.ToString();
        }
        catch
        {
            return _cachedFriendlyOs = Environment.OSVersion.VersionString;
        }
    }

    /// <summary>
    /// Safely extract string payload value from object that might be JsonElement.
    /// </summary>
    private static string? GetPayloadString(Dictionary<string, object> payload, string key)
    {
        if (!payload.ContainsKey(key) || payload[key] == null)
            return null;

        var value = payload[key];
        if (value is JsonElement jsonElement)
        {
            return jsonElement.ValueKind == JsonValueKind.String ? jsonElement.GetString() : jsonElement.ToString();
        }
        return value.ToString();
    }

    /// <summary>
    /// Safely extract int payload value from object that might be JsonElement.
    /// </summary>
    private static int GetPayloadInt(Dictionary<string, object> payload, string key, int defaultValue)
    {
        if (!payload.ContainsKey(key) || payload[key] == null)
            return defaultValue;

        var value = payload[key];
        if (value is long longValue)
        {
            if (longValue > int.MaxValue)
                return int.MaxValue;
            if (longValue < int.MinValue)
                return int.MinValue;
            return (int)longValue;
        }
        if (value is JsonElement jsonElement)
        {
            if (jsonElement.ValueKind != JsonValueKind.Number)
                return defaultValue;

            if (jsonElement.TryGetInt32(out var parsedInt32))
                return parsedInt32;

            // Accept numeric JSON values outside int32 range and clamp safely.
            if (jsonElement.TryGetInt64(out var parsedInt64))
            {
                if (parsedInt64 > int.MaxValue)
                    return int.MaxValue;
                if (parsedInt64 < int.MinValue)
                    return int.MinValue;
                return (int)parsedInt64;
            }

            // Unsupported numeric width falls back to the default value.
            return defaultValue;
        }
        try { return Convert.ToInt32(value); }
        catch { return defaultValue; }
    }

    /// <summary>
    /// Safely extract bool payload value from object that might be JsonElement.
    /// </summary>
    private static bool GetPayloadBool(Dictionary<string, object> payload, string key, bool defaultValue)
    {
        if (!payload.ContainsKey(key) || payload[key] == null)
            return defaultValue;

        var value = payload[key];
        if (value is JsonElement jsonElement)
        {
            if (jsonElement.ValueKind == JsonValueKind.True || jsonElement.ValueKind == JsonValueKind.False)
                return jsonElement.GetBoolean();
            if (jsonElement.ValueKind == JsonValueKind.String && bool.TryParse(jsonElement.GetString(), out var strBool))
                return strBool;
            if (jsonElement.ValueKind == JsonValueKind.Number && jsonElement.TryGetInt32(out var numBool))
                return numBool != 0;
            return defaultValue;
        }
        try { return Convert.ToBoolean(value); }
        catch { return defaultValue; }
    }

    /// <summary>
    /// Safely extract double payload value from object that might be JsonElement.
    /// </summary>
    private static double GetPayloadDouble(Dictionary<string, object> payload, string key, double defaultValue)
    {
        if (!payload.ContainsKey(key) || payload[key] == null)
            return defaultValue;

        var value = payload[key];
        if (value is JsonElement jsonElement)
        {
            if (jsonElement.ValueKind == JsonValueKind.Number && jsonElement.TryGetDouble(out var numDouble))
                return numDouble;
            if (jsonElement.ValueKind == JsonValueKind.String && double.TryParse(jsonElement.GetString(), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var strDouble))
                return strDouble;
            if (jsonElement.ValueKind == JsonValueKind.String && double.TryParse(jsonElement.GetString(), out var fallbackDouble))
                return fallbackDouble;
            return defaultValue;
        }
        try { return Convert.ToDouble(value); }
        catch { return defaultValue; }
    }

    /// <summary>
    /// Consume commands from last heartbeat response.
    /// Returns command list and clears it so commands are processed exactly once.
    /// </summary>
    public List<Common.Models.DeviceCommand> ConsumeCommands()
    {
        var commands = new List<Common.Models.DeviceCommand>(_lastCommands);
        _lastCommands.Clear();
        _logger.LogInformation("[HeartbeatClient] Consumed {CommandCount} commands from last heartbeat response", commands.Count);

        if (commands.Count > 0)
        {
            foreach (var cmd in commands)
            {
                _logger.LogDebug("[HeartbeatClient] Command consumed: Id={CommandId}, Type={Type}, Priority={Priority}", 
                    cmd.CommandId, cmd.CommandType, cmd.Priority);
            }
        }

        return commands;
    }

    /// <summary>
    /// Formats only observed heartbeat response fields. Never include tokens or the full response body.
    /// </summary>
    internal static string BuildHeartbeatResponseLogSummary(string? responseBody)
    {
        var bodyLength = responseBody?.Length ?? 0;
        if (string.IsNullOrWhiteSpace(responseBody))
            return $"BodyLength={bodyLength}";

        try
        {
            using var document = JsonDocument.Parse(responseBody);
            var root = document.RootElement;

            var success = TryGetPropertyIgnoreCase(root, "success", out var successElement) && successElement.ValueKind == JsonValueKind.True;
            var commandCount = 0;
            string? deviceState = null;
            bool? telemetryEnabled = null;

            if (TryGetPropertyIgnoreCase(root, "data", out var data) && data.ValueKind == JsonValueKind.Object)
            {
                if (TryGetPropertyIgnoreCase(data, "commands", out var commands) && commands.ValueKind == JsonValueKind.Array)
                {
                    commandCount = commands.GetArrayLength();
                }

                if (TryGetPropertyIgnoreCase(data, "deviceState", out var stateElement) && stateElement.ValueKind == JsonValueKind.String)
                {
                    deviceState = stateElement.GetString();
                }

                if (TryGetPropertyIgnoreCase(data, "telemetryEnabled", out var telemetryElement))
                {
                    if (telemetryElement.ValueKind == JsonValueKind.True || telemetryElement.ValueKind == JsonValueKind.False)
                    {
                        telemetryEnabled = telemetryElement.GetBoolean();
                    }
                }
            }

            return $"BodyLength={bodyLength}, Success={success}, DeviceState={deviceState ?? "unknown"}, TelemetryEnabled={telemetryEnabled?.ToString() ?? "unknown"}, CommandCount={commandCount}";
        }
        catch
        {
            return $"BodyLength={bodyLength}, Parseable=false";
        }
    }

    private static bool TryGetPropertyIgnoreCase(JsonElement element, string propertyName, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Get current per-type telemetry delivery status for heartbeat transport
    /// Returns JSON object with app, cve, perf, signals and machine status and timestamps
    /// </summary>
    private string? GetTelemetryStatusJson()
    {
        try
        {
            using var conn = DatabaseFactory.CreateApplicationConnection();

            var types = new[] { "app", "cve", "perf", "signals", "machine" };
            var status = new Dictionary<string, object>();

            foreach (var type in types)
            {
                var lastSuccess = MetaData.GetValue($"Telemetry_{type}_LastSuccess", conn).TextValue;
                var failures = (int)MetaData.GetValue($"Telemetry_{type}_ConsecutiveFailures", conn).IntValue.GetValueOrDefault();
                var lastStatus = MetaData.GetValue($"Telemetry_{type}_LastStatus", conn).TextValue ?? "UNKNOWN";

                status[type] = new
                {
                    lastSuccess = lastSuccess,
                    consecutiveFailures = failures,
                    status = lastStatus
                };
            }

            return JsonSerializer.Serialize(status);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[HeartbeatClient] Failed to build telemetry status JSON");
            return null;
        }
    }

    private string? GetMetadataTextValue(string key)
    {
        try
        {
            using var conn = DatabaseFactory.CreateApplicationConnection();
            var (_, value) = MetaData.GetValue(key, conn);
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch
        {
            return null;
        }
    }

    private int? GetMetadataIntValue(string key)
    {
        try
        {
            using var conn = DatabaseFactory.CreateApplicationConnection();
            var (longValue, _) = MetaData.GetValue(key, conn);
            return longValue.HasValue ? Convert.ToInt32(longValue.Value) : null;
        }
        catch
        {
            return null;
        }
    }

    private bool? GetMetadataBoolValue(string key)
    {
        var text = GetMetadataTextValue(key);
        if (string.IsNullOrWhiteSpace(text))
            return null;

        if (bool.TryParse(text, out var parsedBool))
            return parsedBool;

        if (int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsedInt))
            return parsedInt != 0;

        return null;
    }

    private DateTimeOffset? GetMetadataDateTimeOffsetValue(string key)
    {
        var text = GetMetadataTextValue(key);
        return DateTimeText.TryParseUtc(text, out var parsed)
            ? new DateTimeOffset(parsed)
            : null;
    }

    /// <summary>
    /// SUPPORTED COMMAND TYPES - Device advertises what it can handle.
    /// Used for capability negotiation in heartbeat to prevent Cloud from sending unsupported commands.
    /// </summary>
    private static readonly List<string> SupportedCommandTypes = new()
    {
        "Configuration",
        "DefenderScan",
        "SoftwareInventory",
        "ComplianceCheck",
        "ConfigureSecuritySettings",
        "TriggerSecurityActions",
        "Probe",
        "TriggerScan",
        "RefreshInventory",
        "CollectLogs",
        "ScanAll",
        "CheckUpdates",
        "UpdateClient",
        "Resync",
        "ResyncInventory",
        "ResyncCompliance",
        "HardResync",
        "Isolate",       // Traffic isolation — activate
        "RemoveIsolation", // Traffic isolation — deactivate (restore normal traffic)
        "Custom"
    };
}
