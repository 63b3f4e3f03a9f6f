using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;

namespace BelriNix.Application.Services;

public sealed class RemoteLicensePolicyService : ILicensePolicyService
{
    /// <summary>
    /// Only these three statuses restrict features; any other status leaves every capability
    /// allowed.
    /// </summary>
    private static bool IsRestricted(LicenseState state)=>state.Status is LicenseStatus.Suspended or LicenseStatus.Expired or LicenseStatus.Revoked;
    /// <summary>
    /// Opening the app, sponsors, messages, backup, diagnostics and the licence screen stay
    /// available even under restriction.
    /// </summary>
    public bool CanOpenApplication(LicenseState state)=>true;
    public bool CanStartDisplay(LicenseState state)=>!IsRestricted(state);
    public bool CanUseRemoteControl(LicenseState state)=>!IsRestricted(state);
    public bool CanCreateSchedule(LicenseState state)=>!IsRestricted(state);
    public bool CanShowSponsor(LicenseState state)=>true;
    public bool CanShowMessage(LicenseState state)=>true;
    public bool CanAccessBackup(LicenseState state)=>true;
    public bool CanAccessDiagnostics(LicenseState state)=>true;
    public bool CanAccessLicenseScreen(LicenseState state)=>true;
    public LicenseRestrictions GetCurrentRestrictions(LicenseState state)
    {
        // Unrestricted states return the shared None value, so callers can compare against it.
        if(!IsRestricted(state))
            return LicenseRestrictions.None;

        // These keys must match the feature names the other Can* checks guard; a restricted state
        // always disables all four.
        var disabled=new List<string>
        {
            "StartNewDisplay",
            "RemoteCommercialCommands",
            "NewSchedule",
            "NewMobileDevices"
        };
        // Suspended and revoked prefer the stored reason; expired always uses the fixed text.
        var reason=state.Status switch
        {
            LicenseStatus.Suspended=>state.SuspensionReason??"Licença suspensa.",
            LicenseStatus.Expired=>"Licença vencida.",
            LicenseStatus.Revoked=>state.SuspensionReason??"Licença revogada.",
            _=>"Licença restrita."
        };
        return new(true,disabled,reason);
    }
}
