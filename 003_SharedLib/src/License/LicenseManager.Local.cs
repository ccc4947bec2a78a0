using System;
using SharedLib.Helpers;

namespace SharedLib.License;

/// <summary>
/// Outcome of a headless/service-session license gate evaluation.
/// </summary>
public readonly record struct HeadlessGateResult(bool Allowed, HeadlessGateDecision Decision, string Reason);

/// <summary>
/// Result-typed, side-effect-free license gate for non-interactive (headless)
/// license decisions. It performs no browser or network I/O.
/// </summary>
public static class HeadlessLicenseGate
{
    /// <summary>Headless license decision permitted for a BUSINESS account.</summary>
    public const string BusinessLicenseType = "BUSINESS";

    /// <summary>Headless license decision permitted for a PERSONAL account.</summary>
    public const string PersonalLicenseType = "PERSONAL";

    /// <summary>
    /// True for every process role other than the interactive UI.
    /// </summary>
    public static bool IsHeadlessRole(ProcessRole role) =>
        role != ProcessRole.Ui;

    /// <summary>
    /// True when the current process runs in a headless role.
    /// </summary>
    public static bool IsHeadlessSession() => IsHeadlessRole(AppDataUtils.CurrentRole);

    /// <returns>
    /// A <see cref="HeadlessGateResult"/> whose
    /// <see cref="HeadlessGateResult.Decision"/> is one of <see cref="HeadlessGateDecision.Allow"/>,
    /// <see cref="HeadlessGateDecision.RefusePersonalHeadless"/>, or
    /// <see cref="HeadlessGateDecision.RefuseUnknownHeadless"/>, so a Personal or
    /// unrecognized account lacks the unattended-enrollment privilege a Business
    /// license alone conveys.
    /// </returns>
    public static HeadlessGateResult Evaluate(bool isHeadless, string licenseType)
    {
        if (!isHeadless)
        {
            return new HeadlessGateResult(
                Allowed: true,
                Decision: HeadlessGateDecision.Allow,
                Reason: "Interactive session: any license type may enroll.");
        }

        var normalized = (licenseType ?? string.Empty).Trim();

        if (string.Equals(normalized, BusinessLicenseType, StringComparison.OrdinalIgnoreCase))
        {
            return new HeadlessGateResult(
                Allowed: true,
                Decision: HeadlessGateDecision.Allow,
                Reason: "Headless Business license permitted.");
        }

        if (string.Equals(normalized, PersonalLicenseType, StringComparison.OrdinalIgnoreCase))
        {
            return new HeadlessGateResult(
                Allowed: false,
                Decision: HeadlessGateDecision.RefusePersonalHeadless,
                Reason: "Personal licenses cannot enroll in a headless session; interactive sign-in is required.");
        }

        // Unknown license artifact: refuse rather than fail open. An invalid or
        // unrecognized credential must never enter the unattended-enrollment path —
        // there is no admin present to distinguish "Business" from "unlicensed".
        return new HeadlessGateResult(
            Allowed: false,
            Decision: HeadlessGateDecision.RefuseUnknownHeadless,
            Reason: "Headless enrollment requires an explicit Business license; the provided license type is not permitted.");
    }

    /// <summary>Enum-typed overload mirroring <see cref="LicenseManager.LicenseType"/>.</summary>
    public static HeadlessGateResult Evaluate(bool isHeadless, LicenseManager.LicenseType licenseType) =>
        Evaluate(isHeadless, licenseType == LicenseManager.LicenseType.Business
            ? BusinessLicenseType
            : PersonalLicenseType);
}
