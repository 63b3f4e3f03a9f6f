using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;

namespace BelriNix.Application.Services;

public sealed class RemoteLicensePolicyService : ILicensePolicyService
{
    private readonly object _sync=new();
    private DateTimeOffset? _panelBlockIssuedAtUtc;
    private bool _localClockBlocked;

    /// <summary>
    /// True while a signed emergency block or a local clock block is in force.
    /// </summary>
    public bool IsEmergencyPanelBlocked{get{lock(_sync)return _panelBlockIssuedAtUtc is not null||_localClockBlocked;}}

    /// <summary>
    /// Engages the emergency panel block issued at the given time, keeping the newest time seen.
    /// DateTimeOffset.MinValue resets both blocks. Returns whether a block is now in force.
    /// </summary>
    public bool ApplyEmergencyPanelBlock(DateTimeOffset issuedAtUtc)
    {
        lock(_sync)
        {
            if(issuedAtUtc==DateTimeOffset.MinValue)
            {
                _panelBlockIssuedAtUtc=null;
                _localClockBlocked=false;
                return false;
            }
            if(_panelBlockIssuedAtUtc is not {} current||issuedAtUtc>current)_panelBlockIssuedAtUtc=issuedAtUtc;
            return true;
        }
    }

    /// <summary>
    /// Clears the blocks only for a verified, active licence signed after the block was issued,
    /// not later than now, and whose deadline (offline grace, else validity) is still ahead;
    /// returns whether no block is left.
    /// </summary>
    public bool TryClearEmergencyPanelBlock(LicenseState state,DateTimeOffset now)
    {
        lock(_sync)
        {
            if(state.Status!=LicenseStatus.Active||!state.IsSignatureVerified||state.SignedIssuedAtUtc is not {} signedAt||signedAt>now
               ||(state.OfflineGraceUntilUtc??state.ValidUntilUtc) is not {} deadline||deadline<=now)
                return _panelBlockIssuedAtUtc is null&&!_localClockBlocked;
            if(_panelBlockIssuedAtUtc is {} blockedAt&&signedAt<=blockedAt)return false;
            _panelBlockIssuedAtUtc=null;
            _localClockBlocked=false;
            return true;
        }
    }

    /// <summary>
    /// Blocks the panel after an expired lease or a clock rollback, until a newer lease clears it.
    /// </summary>
    public void ApplyLocalClockBlock(){lock(_sync)_localClockBlocked=true;}

    /// <summary>
    /// These three statuses restrict features, and so does an emergency or local clock block while
    /// it is in force; otherwise every capability stays allowed.
    /// </summary>
    private bool IsRestricted(LicenseState state)=>IsEmergencyPanelBlocked||state.Status is LicenseStatus.Suspended or LicenseStatus.Expired or LicenseStatus.Revoked;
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
