/*
 * States a licence check can report; NotConfigured is zero and the default, so an unset status
 * reads as not configured.
 */
namespace BelriNix.Application.Models;

public enum LicenseStatus
{
    NotConfigured,
    Active,
    Warning,
    ScheduledSuspension,
    GracePeriod,
    Suspended,
    Expired,
    Revoked,
    OfflineLimited,
    ValidationFailed,
    Blocked,
    Rejected,
    SignatureFailed,
    WarningPreventive,
    ScheduledSuspensionWarning,
    AdministrativeLicense,
    Disabled,
    InstallationNotRegistered
}
