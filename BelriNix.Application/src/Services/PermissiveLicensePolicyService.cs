/*
 * Implements the license policy by granting every capability without reading the supplied state,
 * so these checks return true for any status, including Suspended or Revoked.
 * GetCurrentRestrictions likewise always reports LicenseRestrictions.None, leaving license
 * transitions with no effect on access through this implementation.
 */
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;

namespace BelriNix.Application.Services;

/// <summary>
/// Licensed functionality is intentionally unrestricted.
/// </summary>
public sealed class PermissiveLicensePolicyService : ILicensePolicyService
{
    public bool CanOpenApplication(LicenseState state) => true;

    public bool CanStartDisplay(LicenseState state) => true;

    public bool CanUseRemoteControl(LicenseState state) => true;

    public bool CanCreateSchedule(LicenseState state) => true;

    public bool CanShowSponsor(LicenseState state) => true;

    public bool CanShowMessage(LicenseState state) => true;

    public bool CanAccessBackup(LicenseState state) => true;

    public bool CanAccessDiagnostics(LicenseState state) => true;

    public bool CanAccessLicenseScreen(LicenseState state) => true;

    public LicenseRestrictions GetCurrentRestrictions(LicenseState state) => LicenseRestrictions.None;
}
