/*
 * Produces each administrative license transition as a new LicenseState built with a
 * with-expression, copying every field not named and stamping UpdatedAtUtc with the supplied now.
 * No method reads the clock, so callers control time. Schedule, suspend and revoke operations
 * require a non-blank reason; the other transitions take none.
 */
using BelriNix.Application.Models;

namespace BelriNix.Application.Services;

/// <summary>
/// Applies administrative suspension transitions. The caller is responsible for
/// authenticating the administrator and persisting the returned aggregate atomically.
/// </summary>
public static class LicenseSuspensionScheduler
{
    /// <summary>
    /// Suspension falls warningDays after now, five by default; the count is not validated, so zero
    /// or negative values put it at or before now.
    /// </summary>
    public static LicenseState ScheduleSuspensionWithWarning(
        LicenseState current,
        string reason,
        DateTimeOffset now,
        int warningDays = 5)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("Informe o motivo da suspensão.", nameof(reason));

        return current with
        {
            Status = LicenseStatus.ScheduledSuspension,
            WarningStartsAtUtc = now,
            ScheduledSuspensionAtUtc = now.AddDays(warningDays),
            WarningDays = warningDays,
            SuspensionReason = reason,
            IsManualSuspension = false,
            UpdatedAtUtc = now
        };
    }

    /// <summary>
    /// Unlike the warning variant, WarningStartsAtUtc and WarningDays keep their previous values,
    /// and suspendAtUtc is not compared with now.
    /// </summary>
    public static LicenseState ScheduleSuspensionAt(
        LicenseState current,
        DateTimeOffset suspendAtUtc,
        string reason,
        DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("Informe o motivo da suspensão.", nameof(reason));
        return current with
        {
            Status = LicenseStatus.ScheduledSuspension,
            ScheduledSuspensionAtUtc = suspendAtUtc,
            SuspensionReason = reason,
            IsManualSuspension = false,
            UpdatedAtUtc = now
        };
    }

    /// <summary>
    /// Sets Active whatever the current status, but leaves SuspendedAtUtc and IsManualSuspension as
    /// they were.
    /// </summary>
    public static LicenseState CancelScheduledSuspension(LicenseState current, DateTimeOffset now) =>
        current with
        {
            Status = LicenseStatus.Active,
            WarningStartsAtUtc = null,
            ScheduledSuspensionAtUtc = null,
            SuspensionReason = null,
            UpdatedAtUtc = now
        };

    /// <summary>
    /// IsManualSuspension true marks an immediate suspension; any scheduled-suspension fields
    /// remain unchanged.
    /// </summary>
    public static LicenseState SuspendNow(
        LicenseState current,
        string reason,
        DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("Informe o motivo da suspensão.", nameof(reason));

        return current with
        {
            Status = LicenseStatus.Suspended,
            SuspendedAtUtc = now,
            SuspensionReason = reason,
            IsManualSuspension = true,
            UpdatedAtUtc = now
        };
    }

    /// <summary>
    /// Status is untouched, so an expired date alone does not change it here.
    /// </summary>
    public static LicenseState ChangeExpiration(
        LicenseState current,
        DateTimeOffset validUntilUtc,
        DateTimeOffset now) =>
        current with { ValidUntilUtc = validUntilUtc, UpdatedAtUtc = now };

    /// <summary>
    /// The grace end counts from now, not from the previous expiration; graceDays is not validated.
    /// </summary>
    public static LicenseState GrantGracePeriod(
        LicenseState current,
        int graceDays,
        DateTimeOffset now) =>
        current with
        {
            Status = LicenseStatus.GracePeriod,
            GracePeriodDays = graceDays,
            OfflineGraceUntilUtc = now.AddDays(graceDays),
            UpdatedAtUtc = now
        };

    /// <summary>
    /// Clears every suspension field but keeps validity, grace period values and offline grace.
    /// </summary>
    public static LicenseState Reactivate(
        LicenseState current,
        DateTimeOffset now) =>
        current with
        {
            Status = LicenseStatus.Active,
            SuspendedAtUtc = null,
            ScheduledSuspensionAtUtc = null,
            WarningStartsAtUtc = null,
            SuspensionReason = null,
            IsManualSuspension = false,
            ReactivatedAtUtc = now,
            UpdatedAtUtc = now
        };

    /// <summary>
    /// Revocation reuses SuspensionReason and the manual flag; suspension timestamps are left as
    /// they were.
    /// </summary>
    public static LicenseState Revoke(
        LicenseState current,
        string reason,
        DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("Informe o motivo da revogação.", nameof(reason));

        return current with
        {
            Status = LicenseStatus.Revoked,
            SuspensionReason = reason,
            IsManualSuspension = true,
            UpdatedAtUtc = now
        };
    }
}
