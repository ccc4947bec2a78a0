/*
 * Defines the string vocabularies for command execution: lifecycle statuses and result codes. The
 * status class also keeps legacy names as Obsolete aliases of current values. Old call sites still
 * compile, with a warning, and send only the current string.
 */
using System;

namespace Common.Models;

/// <summary>
/// Command-bus lifecycle statuses, mirroring
/// <c>Common.DTOs.CommandExecutionStatus</c>. MAGI's TypeScript guard test
/// asserts the two sets stay in lockstep.
/// </summary>
public static class CommandExecutionStatus
{
    public const string Received = "Received";
    public const string Running = "Running";
    public const string Completed = "Completed";
    /// <summary>
    /// Success is a different string from Completed, so a check for one does not match the other.
    /// </summary>
    public const string Success = "Success";
    public const string Failed = "Failed";
    public const string Cancelled = "Cancelled";

    /// <summary>
    /// Each alias is a const bound to a current value. The wire carries that value, so a receiver
    /// cannot tell the old name was used.
    /// </summary>
    [Obsolete("Use Running")]
    public const string Picked = Running;

    [Obsolete("Use Received")]
    public const string Queued = Received;

    [Obsolete("Use Completed")]
    public const string Reported = Completed;

    /// <summary>
    /// Six legacy aliases collapse onto Failed, so their separate meanings can only be carried by a
    /// result code, not by the status.
    /// </summary>
    [Obsolete("Use Failed")]
    public const string Unsupported = Failed;

    [Obsolete("Use Failed")]
    public const string Expired = Failed;

    /// <summary>
    /// A duplicate is reported as Success rather than as a failure.
    /// </summary>
    [Obsolete("Use Success")]
    public const string Duplicate = Success;

    [Obsolete("Use Failed")]
    public const string Unknown = Failed;

    [Obsolete("Use Failed")]
    public const string UnsupportedCommand = Failed;

    [Obsolete("Use Failed")]
    public const string InvalidPayload = Failed;

    [Obsolete("Use Failed")]
    public const string RequiresManualAction = Failed;
}

/// <summary>Closed result-code vocabulary for command execution reports.</summary>
public static class CommandExecutionResultCode
{
    public const string Ok = "OK";
    /// <summary>
    /// This equals UNSUPPORTED_COMMAND, unlike the obsolete status alias of the same name, which
    /// equals Failed.
    /// </summary>
    public const string UnsupportedCommand = "UNSUPPORTED_COMMAND";
    public const string InvalidPayload = "INVALID_PAYLOAD";
    public const string RequiresAdminRights = "REQUIRES_ADMIN_RIGHTS";
    public const string ExecutionFailed = "EXECUTION_FAILED";
    public const string Cancelled = "CANCELLED";
    public const string Expired = "EXPIRED";
    public const string UpdateInstallerStarted = "UPDATE_INSTALLER_STARTED";
    public const string UpdateNoUpdateNeeded = "UPDATE_NO_UPDATE_NEEDED";
    public const string UpdateUnavailable = "UPDATE_UNAVAILABLE";
    public const string UpdateDownloadFailed = "UPDATE_DOWNLOAD_FAILED";
    public const string UpdateLaunchFailed = "UPDATE_LAUNCH_FAILED";
    public const string UpdateRestartedSameVersion = "UPDATE_RESTARTED_SAME_VERSION";
    public const string UpdateTimedOutSameVersion = "UPDATE_TIMED_OUT_SAME_VERSION";
    public const string UpdaterUnavailable = "UPDATER_UNAVAILABLE";

    /// <summary>
    /// Credential wiped after valid MAGI-rejected proof-of-possession failure.
    /// Distinct from EXECUTION_FAILED — not a transient command error.
    /// </summary>
    public const string DeviceRotated = "DEVICE_ROTATED";
}
