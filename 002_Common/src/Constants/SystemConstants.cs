/*
 * Holds the shared string constants for license types, device and license states, error codes,
 * user-facing messages and table names. Every member is const, so its value is copied into each
 * referencing assembly at compile time. A changed value therefore reaches a consumer only after
 * that consumer is rebuilt.
 */
namespace Common.Constants;

/// <summary>
/// Central location for all application constants
/// Used across MAGI server and Daytona client for consistency
/// </summary>
public static class SystemConstants
{
    #region URLs and Endpoints
    /// <summary>Canonical public API base (Cloudflare → AWS API Gateway → Lambda ApiFunction).</summary>
    public const string CANONICAL_API_SHORTLINK_BASE = "https://api.portal.example";

    /// <summary>Operator helper: tries healthz on the configured portal origin.</summary>
    public const string CANONICAL_API_HEALTHZ = "https://api.portal.example/healthz";

    /// <summary>Three 4-character segments — neutral key grammar for MAGI-issued business keys (no embedded deal codes).</summary>
    public const string BUSINESS_LICENSE_NEUTRAL_KEY_PATTERN =
        "^[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$";

    /// <summary>
    /// These are compared as these exact uppercase words, and ordinal string equality will not
    /// match a value with different casing.
    /// </summary>
    public const string PERSONAL_LICENSE_TYPE = "PERSONAL";
    public const string BUSINESS_LICENSE_TYPE = "BUSINESS";


    /// <summary>Public support inbox for device admin messaging.</summary>
    public const string SERVICE_ADMIN_EMAIL = "support@portal.example";
    #endregion

    #region Device States
    /// <summary>
    /// The five device states are plain uppercase words, and no ordering or transition rule between
    /// them is expressed here.
    /// </summary>
    public const string DEVICE_STATE_ACTIVE = "ACTIVE";
    public const string DEVICE_STATE_BLOCKED = "BLOCKED";
    public const string DEVICE_STATE_DELETED = "DELETED";
    public const string DEVICE_STATE_DISABLED = "DISABLED";
    public const string DEVICE_STATE_UNLICENSED = "UNLICENSED";
    #endregion

    #region License States
    public const string LICENSE_STATUS_VALID = "VALID";
    public const string LICENSE_STATUS_INVALID = "INVALID";
    public const string LICENSE_STATUS_EXPIRED = "EXPIRED";
    #endregion

    #region Error Codes
    /// <summary>
    /// Four of these values equal the matching ApiErrorCodes strings. ERROR_CONTACT_ADMIN's value
    /// carries a _REQUIRED suffix its name lacks, so match on the value.
    /// </summary>
    public const string ERROR_INVALID_REQUEST = "INVALID_REQUEST";
    public const string ERROR_DEVICE_NOT_FOUND = "DEVICE_NOT_FOUND";
    public const string ERROR_LICENSE_REQUIRED = "LICENSE_REQUIRED";
    public const string ERROR_DEVICE_DELETED = "DEVICE_DELETED";
    public const string ERROR_DEVICE_BLOCKED = "DEVICE_BLOCKED";
    public const string ERROR_CONTACT_ADMIN = "CONTACT_ADMIN_REQUIRED";
    #endregion

    #region User-facing Messages
    /// <summary>
    /// The support inbox is appended by const concatenation, so the whole message is a single
    /// compile-time string.
    /// </summary>
    public const string MESSAGE_DEVICE_BLOCKED =
        "This device is blocked. Open the BrateTia portal, go to Devices, and click \'Enable\' to restore access. Need help? " + SERVICE_ADMIN_EMAIL;

    /// <summary>
    /// The 30-day figure exists only in this text and is not tied to any constant in this class.
    /// </summary>
    public const string MESSAGE_DEVICE_BLOCKED_AUTO =
        "This device was auto-blocked by MAGI because it had not reported in over 30 days. Open the BrateTia portal, go to Devices, and click \'Enable\' to restore access. Need help? " + SERVICE_ADMIN_EMAIL;

    public const string MESSAGE_DEVICE_DELETED = "Device deleted - cleanup required";
    public const string MESSAGE_DEVICE_DISABLED = "Device disabled - limited functionality";
    public const string MESSAGE_DEVICE_ENABLED = "Device enabled - full functionality";

    /// <summary>
    /// Unlike the other two blocked messages, this one does not append the support inbox.
    /// </summary>
    public const string MESSAGE_DEVICE_BLOCKED_ADMIN =
        "Device is blocked by administrator. Open the BrateTia portal, go to Devices, and click \'Enable\' to restore access.";

    public const string MESSAGE_DEVICE_REGISTRATION_FAILED = "Device registration failed";
    public const string MESSAGE_DEVICE_REGISTRATION_LIMIT = "Device registration limit exceeded for this license.";

    public const string MESSAGE_LICENSE_REQUIRED =
        "License required for device registration. Please set a valid license key or use DEMO mode.";

    public const string MESSAGE_DEVICE_NOT_FOUND = "Device not found. Use the registration process first.";
    public const string MESSAGE_DEVICE_REGISTERED = "Device registered successfully";

    /// <summary>
    /// Tells the client what is expected after deletion: drop its license and stop telemetry.
    /// </summary>
    public const string MESSAGE_DEVICE_DELETED_SUCCESS =
        "Device marked as deleted successfully. Client should clean up license and stop telemetry.";
    #endregion

    #region Table Names
    /// <summary>
    /// All five table names resolve to the same table, so these record kinds share it. Changing one
    /// name alone would move that kind into a separate table.
    /// </summary>
    public const string ORGS_TABLE = "CentralStore";
    public const string LICENSES_TABLE = "CentralStore";
    public const string DEVICES_TABLE = "CentralStore";
    public const string ACCOUNTS_TABLE = "CentralStore";
    public const string ADMIN_ACTIONS_TABLE = "CentralStore";
    #endregion
}
