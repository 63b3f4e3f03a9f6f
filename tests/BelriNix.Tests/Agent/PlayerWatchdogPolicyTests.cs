/*
 * Tests the watchdog's rules for restarting the player: a limit on starts within a time window,
 * when a heartbeat counts as stale, and whether an intentional stop belongs to the current boot.
 */
using BelriNix.Infrastructure.Online;

namespace BelriNix.Tests.Agent;

public sealed class PlayerWatchdogPolicyTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void At_most_five_starts_in_fifteen_minutes()
    {
        var policy = new PlayerWatchdogPolicy();
        for (var i = 0; i < 5; i++)
        {
            Assert.True(policy.CanStart(Now.AddMinutes(i)));
            policy.RecordStart(Now.AddMinutes(i));
        }

        // The first start was at the base time, so at exactly fifteen minutes it is still inside
        // the window. One second later it falls out and a sixth start is allowed.
        Assert.False(policy.CanStart(Now.AddMinutes(15)));
        Assert.True(policy.CanStart(Now.AddMinutes(15).AddSeconds(1)));
    }

    [Fact]
    public void A_heartbeat_older_than_two_minutes_is_stale_and_a_missing_one_is_not()
    {
        Assert.True(PlayerWatchdogPolicy.IsHeartbeatStale(Now.AddMinutes(-2).AddSeconds(-1), Now));
        Assert.False(PlayerWatchdogPolicy.IsHeartbeatStale(Now.AddMinutes(-2), Now));
        // A missing heartbeat is not stale, and one exactly two minutes old is still fresh.
        Assert.False(PlayerWatchdogPolicy.IsHeartbeatStale(null, Now));
    }

    [Fact]
    public void An_intentional_stop_counts_only_since_this_boot()
    {
        var uptime = TimeSpan.FromMinutes(10);

        // Ten minutes of uptime puts the boot ten minutes back. A stop five minutes ago counts,
        // and one twelve minutes ago came before the boot.
        Assert.True(PlayerWatchdogPolicy.IsIntentionalStopForCurrentBoot(Now.AddMinutes(-5), Now, uptime));
        Assert.False(PlayerWatchdogPolicy.IsIntentionalStopForCurrentBoot(Now.AddMinutes(-12), Now, uptime));
    }
}
