namespace Common.Models;

/// <summary>
/// Stable machine-readable error codes used in <c>ApiResponse.Error</c>.
///
/// <para>
/// Pinned by the error-code catalog. The constant set is
/// COMMITTED until v2 cutover — desktop/mobile client retry logic depends on
/// the exact string values being stable across deploys.
/// </para>
///
/// <para>
/// Naming convention: SCREAMING_SNAKE_CASE, alphabetical within their semantic
/// cluster. New codes must be added here AND documented in the catalog page in
/// the same PR.
/// </para>
/// </summary>
public static class ApiErrorCodes
{
    // ----- Auth (401) -----
    public const string Unauthorized = "UNAUTHORIZED";
    public const string Forbidden = "FORBIDDEN";
    public const string SessionExpired = "SESSION_EXPIRED";
    public const string InvalidToken = "INVALID_TOKEN";

    // ----- Validation (400) -----
    public const string InvalidRequest = "INVALID_REQUEST";
    public const string InvalidOrgId = "INVALID_ORGID";
    public const string InvalidDeviceId = "INVALID_DEVICEID";
    public const string MissingParameter = "MISSING_PARAMETER";

    // ----- Not found (404) -----
    public const string NotFound = "NOT_FOUND";
    public const string OrgNotFound = "ORG_NOT_FOUND";
    public const string DeviceNotFound = "DEVICE_NOT_FOUND";
    public const string LicenseNotFound = "LICENSE_NOT_FOUND";

    // ----- Conflict (409) -----
    public const string AlreadyExists = "ALREADY_EXISTS";
    public const string Conflict = "CONFLICT";
    public const string NoSeatsAvailable = "NO_SEATS_AVAILABLE";
    public const string DeviceLimitReached = "DEVICE_LIMIT_REACHED";

    // ----- License / device state gating (403) -----
    public const string LicenseDisabled = "LICENSE_DISABLED";
    public const string LicenseExpired = "LICENSE_EXPIRED";
    public const string DeviceBlocked = "DEVICE_BLOCKED";
    public const string DeviceDisabled = "DEVICE_DISABLED";
    public const string DeviceDeleted = "DEVICE_DELETED";

    // ----- Quota / rate limit -----
    public const string QuotaExceeded = "QUOTA_EXCEEDED";
    public const string RateLimited = "RATE_LIMITED";

    // ----- Server-side -----
    public const string ServiceUnavailable = "SERVICE_UNAVAILABLE";
    public const string InternalError = "INTERNAL_ERROR";

    // ----- Deprecated path -----
    public const string Deprecated = "DEPRECATED";

    // ----- Point-in-time snapshot freshness -----
    /// <summary>
    /// An unconsumed client snapshot advertises access, but the obligatory
    /// machine object named by its per-artifact checksum manifest contains
    /// zero blobs. 400 SNAPSHOT_MISSING.
    /// </summary>
    public const string SnapshotMissing = "SNAPSHOT_MISSING";

    /// <summary>
    /// An unconsumed (undrained) snapshot's access stopped being stamped
    /// within the staleness unit's declared window (one heartbeat interval
    /// plus 8h slack) while ingest continues. MAGI renders it SUPERSEDED,
    /// not SKIPPED. 400 SNAPSHOT_STALE.
    /// </summary>
    public const string SnapshotStale = "SNAPSHOT_STALE";
}
