/*
 * Holds one immutable snapshot of an installation's license on a device, plus a factory for the
 * state used before any license is configured.
 */
namespace BelriNix.Application.Models;

/// <summary>
/// The last three parameters are optional, so a caller that omits them gets an unverified signature
/// with no verification or issue time.
/// </summary>
public sealed record LicenseState(
    Guid? LicenseId,
    Guid InstallationId,
    Guid DeviceId,
    LicenseStatus Status,
    DateTimeOffset? ValidFromUtc,
    DateTimeOffset? ValidUntilUtc,
    DateTimeOffset? WarningStartsAtUtc,
    DateTimeOffset? ScheduledSuspensionAtUtc,
    DateTimeOffset? SuspendedAtUtc,
    DateTimeOffset? ReactivatedAtUtc,
    DateTimeOffset? LastValidatedAtUtc,
    DateTimeOffset? NextValidationAtUtc,
    DateTimeOffset? OfflineGraceUntilUtc,
    int WarningDays,
    int GracePeriodDays,
    string? SuspensionReason,
    bool IsManualSuspension,
    string? SignedLicenseToken,
    string? FailureReason,
    DateTimeOffset UpdatedAtUtc,
    bool IsSignatureVerified = false,
    DateTimeOffset? SignatureVerifiedAtUtc = null,
    DateTimeOffset? SignedIssuedAtUtc = null)
{
    /// <summary>
    /// Every nullable timestamp is null and only UpdatedAtUtc takes now; the status is
    /// NotConfigured, with a five-day warning window, zero grace days and no token or license id.
    /// </summary>
    public static LicenseState NotConfiguredFor(
        Guid installationId,
        Guid deviceId,
        DateTimeOffset now)
        => new(
            null,
            installationId,
            deviceId,
            LicenseStatus.NotConfigured,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            WarningDays: 5,
            GracePeriodDays: 0,
            SuspensionReason: null,
            IsManualSuspension: false,
            SignedLicenseToken: null,
            FailureReason: null,
            UpdatedAtUtc: now);
}
