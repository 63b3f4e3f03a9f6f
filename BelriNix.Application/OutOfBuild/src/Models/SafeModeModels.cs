/*
 * Defines the license states and two constants holding upper-case license status text, ACTIVE and
 * BLOCKED.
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
    ValidationFailed
}

public static class NetlifyLicenseStatusValues
{
    public const string Active = "ACTIVE";
    public const string Blocked = "BLOCKED";
}
