/*
 * Actions an administrator may be granted over licenses, such as suspension and limits.
 */
namespace BelriNix.Application.Models;

public enum LicenseAdminPermission
{
    ManageLicenses,
    SuspendLicense,
    ReactivateLicense,
    ChangeExpiration,
    ScheduleSuspension,
    CancelScheduledSuspension,
    ChangeLimits
}
