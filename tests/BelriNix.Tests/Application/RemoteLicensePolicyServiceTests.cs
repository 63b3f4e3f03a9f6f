using BelriNix.Application.Models;
using BelriNix.Application.Services;

namespace BelriNix.Tests.Application;

public sealed class RemoteLicensePolicyServiceTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    private static LicenseState State(LicenseStatus status, bool verified, int signedMinutesAgo) =>
        LicenseState.NotConfiguredFor(Guid.NewGuid(), Guid.NewGuid(), Now) with
        {
            Status = status, IsSignatureVerified = verified, SignedIssuedAtUtc = Now.AddMinutes(-signedMinutesAgo)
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

        Assert.False(policy.TryClearEmergencyPanelBlock(State(LicenseStatus.Active, false, 1), Now));
        Assert.True(policy.IsEmergencyPanelBlocked);
    }
}
