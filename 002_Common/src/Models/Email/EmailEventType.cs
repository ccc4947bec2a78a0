namespace Common.Models.Email;

/// <summary>
/// Email event types that can trigger notifications.
/// Includes lifecycle, alert, report and test categories.
/// </summary>
public enum EmailEventType
{
    // LifecycleEmails
    WelcomePersonal = 0,
    WelcomeBusiness = 1,
    OrgMemberAdded = 2,
    OrgMemberRemoved = 3,
    RoleChanged = 4,
    DeviceRegistered = 5,
    DeviceDisabled = 6,
    DeviceBlocked = 7,
    DeviceDeleted = 8,
    DeviceAutoBlockWarning = 9,
    DeviceAutoBlockFinalWarning = 10,
    MultiDeviceThreshold = 11,
    LicenseCreated = 12,
    LicenseRotated = 13,
    LicenseExpiringSoon = 14,
    LicenseExpired = 15,
    OrgDisabledExpiredLicense = 16,
    CreditsLow = 17,
    SeatLimitReached = 18,
    PaymentInvoiceGenerated = 19,
    PaymentReceiptIssued = 20,

    // TechnicalAlerts
    HighTelemetryFailures = 21,
    UnauthorizedAccess = 22,
    ConfigurationChanged = 23,
    ApiKeyActivity = 24,

    // BusinessAlerts
    WeeklyDeviceSummary = 25,
    MonthlyUsageReport = 26,

    // Security Reports (scheduled SecurityReports emails — docs/operations/Email.md)
    DailySecurityReport = 27,
    WeeklySecuritySummary = 28,
    BasicSecurityReport = 29,
    ProfessionalSecurityReport = 30,
    PremiumSecurityReport = 31,
    DailyActionReport = 32,
    WeeklyBusinessBrief = 33,
    PatchPostureReport = 34,

    /// <summary>Portal "Send test email" — NotificationPreferences gate bypassed; admin verification only.</summary>
    TestEmail = 35,
}
