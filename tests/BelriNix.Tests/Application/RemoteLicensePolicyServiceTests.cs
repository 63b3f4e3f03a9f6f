/*
 * Tests the emergency panel block in RemoteLicensePolicyService: how it is applied, either from an
 * issue time or from the local clock, what it restricts and which licence state can clear it. Each
 * case builds its state from NotConfiguredFor and varies the status, signature verification,
 * signed issue time and validity.
 */
using BelriNix.Application.Models;
using BelriNix.Application.Services;

namespace BelriNix.Tests.Application;

public sealed class RemoteLicensePolicyServiceTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// signedMinutesAgo counts back from Now, so a negative value puts the signature in the future.
    /// A validMinutesAhead of zero makes the licence expire exactly at Now.
    /// </summary>
    private static LicenseState State(LicenseStatus status, bool verified, int signedMinutesAgo, int validMinutesAhead = 60) =>
        LicenseState.NotConfiguredFor(Guid.NewGuid(), Guid.NewGuid(), Now) with
        {
            Status = status, IsSignatureVerified = verified, SignedIssuedAtUtc = Now.AddMinutes(-signedMinutesAgo),
            ValidUntilUtc = Now.AddMinutes(validMinutesAhead)
        };

    [Theory]
    [InlineData(LicenseStatus.Active, true, 30)]
    [InlineData(LicenseStatus.Active, true, 15)]
    [InlineData(LicenseStatus.Active, false, 5)]
    [InlineData(LicenseStatus.Suspended, true, 5)]
    [InlineData(LicenseStatus.Active, true, -5)]
    public void Emergency_block_keeps_the_newest_issue_time_and_stays_for_a_licence_not_verified_active_and_signed_after_it(
        LicenseStatus status, bool verified, int signedMinutesAgo)
    {
        var policy = new RemoteLicensePolicyService();
        // The block is issued ten minutes ago, and the older second block must not lower that
        // time. A lease signed fifteen minutes ago would clear a block kept at twenty minutes but
        // fails here, and so do unverified, suspended and future-signed states.
        Assert.True(policy.ApplyEmergencyPanelBlock(Now.AddMinutes(-10)));
        policy.ApplyEmergencyPanelBlock(Now.AddMinutes(-20));

        Assert.False(policy.TryClearEmergencyPanelBlock(State(status, verified, signedMinutesAgo), Now));
        Assert.True(policy.IsEmergencyPanelBlocked);
    }

    [Fact]
    public void Local_clock_block_blocks_the_panel_and_an_unverified_licence_does_not_clear_it()
    {
        var policy = new RemoteLicensePolicyService();
        Assert.False(policy.IsEmergencyPanelBlocked);

        policy.ApplyLocalClockBlock();

        // An unverified state cannot clear the local clock block, and while that block holds even
        // a verified active licence cannot start display.
        Assert.False(policy.TryClearEmergencyPanelBlock(State(LicenseStatus.Active, false, 1), Now));
        Assert.True(policy.IsEmergencyPanelBlocked);
        Assert.False(policy.CanStartDisplay(State(LicenseStatus.Active, true, 1)));
    }

    [Fact]
    public void Block_in_force_restricts_an_active_licence_until_a_newer_lease_within_its_deadline_clears_it()
    {
        var policy = new RemoteLicensePolicyService();
        var active = State(LicenseStatus.Active, true, 5);
        Assert.True(policy.CanStartDisplay(active));
        policy.ApplyEmergencyPanelBlock(Now.AddMinutes(-10));

        Assert.False(policy.CanStartDisplay(active));
        Assert.False(policy.CanUseRemoteControl(active));
        Assert.False(policy.CanCreateSchedule(active));
        Assert.True(policy.GetCurrentRestrictions(active).HasRestrictions);

        // A lease signed after the block but valid only until Now does not clear it. The same
        // lease valid for an hour does clear it, and the restrictions return to the shared None
        // instance.
        Assert.False(policy.TryClearEmergencyPanelBlock(State(LicenseStatus.Active, true, 5, validMinutesAhead: 0), Now));
        Assert.False(policy.CanStartDisplay(active));

        Assert.True(policy.TryClearEmergencyPanelBlock(active, Now));
        Assert.True(policy.CanStartDisplay(active));
        Assert.Same(LicenseRestrictions.None, policy.GetCurrentRestrictions(active));
    }
}
