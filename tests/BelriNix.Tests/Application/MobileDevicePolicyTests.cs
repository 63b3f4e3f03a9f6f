/*
 * Tests the limit on how many mobile devices a user may register.
 */
using BelriNix.Application.Models;
using BelriNix.Application.Services;

namespace BelriNix.Tests.Application;

public sealed class MobileDevicePolicyTests
{
    [Theory]
    [InlineData(true, MobileDeviceStatus.Approved, MobileDeviceStatus.Revoked)]
    [InlineData(false, MobileDeviceStatus.Approved, MobileDeviceStatus.Limbo)]
    public void Approved_and_limbo_devices_fill_the_limit_and_revoked_ones_do_not(bool expected, params MobileDeviceStatus[] statuses)
    {
        // With a limit of two, an approved and a revoked device still leave room for one more. An
        // approved and a limbo device fill the limit.
        var devices = statuses.Select(status => new AuthorizedMobileDevice(Guid.NewGuid(), "u1", null, null, Guid.NewGuid().ToString(), status, null, null, null, DateTimeOffset.UtcNow)).ToArray();

        Assert.Equal(expected, MobileDevicePolicy.CanRegister(devices, new MobileAccessLimits(MaxMobileDevices: 2)));
    }
}
