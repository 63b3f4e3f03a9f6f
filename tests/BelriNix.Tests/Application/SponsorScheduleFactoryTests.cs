/*
 * Tests SponsorScheduleFactory. IsOperational and IsEligible decide from a sponsor's flags,
 * contract dates, day preset and daily window whether it may play at a given local time, and
 * Create builds the schedule from a published configuration. Every sponsor comes from one helper
 * with a 15-second duration and a 60-second interval, and each case changes it with a
 * with-expression.
 */
using BelriNix.Application.Models;
using BelriNix.Application.Services;

namespace BelriNix.Tests.Application;

public sealed class SponsorScheduleFactoryTests
{
    private static LocalSponsorItem Sponsor(string name = "Loja", bool isActive = true, int sortOrder = 0) =>
        new(Guid.NewGuid(), Guid.NewGuid(), name, name + ".mp4", "/m/" + name + ".mp4", new string('a', 64), 1, "mp4", 15, 60, isActive, sortOrder, "Pronto");

    [Theory]
    [InlineData(false, false, true)]
    [InlineData(true, true, true)]
    [InlineData(true, false, false)]
    public void A_sponsor_that_is_inactive_deleted_or_out_of_contract_is_never_eligible(bool active, bool deleted, bool contract)
    {
        // Each row has exactly one failing condition: inactive, deleted or contract off. Each one
        // alone makes the sponsor non-operational and never eligible.
        var sponsor = Sponsor(isActive: active) with { IsDeleted = deleted, ContractActive = contract };

        Assert.False(SponsorScheduleFactory.IsOperational(sponsor));
        Assert.False(SponsorScheduleFactory.IsEligible(sponsor, new DateTime(2026, 6, 1, 10, 0, 0)));
    }

    /// <summary>
    /// The first base day is a Saturday and the other a Monday, so weekdays exclude the Saturday
    /// and the weekend preset excludes the Monday. Contract dates include both ends, so a contract
    /// starting and ending on the same day still matches. The daily window includes its start and
    /// excludes its end: 07:59 and 10:00 fail and 08:00 passes.
    /// </summary>
    [Theory]
    [InlineData("Todos os dias", "2026-06-06 10:00", null, null, null, null, true)]
    [InlineData("Segunda a sexta", "2026-06-06 10:00", null, null, null, null, false)]
    [InlineData("Segunda a sexta", "2026-06-01 10:00", null, null, null, null, true)]
    [InlineData("Fim de semana", "2026-06-01 10:00", null, null, null, null, false)]
    [InlineData("Todos os dias", "2026-06-01 10:00", "2026-06-02", null, null, null, false)]
    [InlineData("Todos os dias", "2026-06-01 10:00", null, "2026-05-31", null, null, false)]
    [InlineData("Todos os dias", "2026-06-01 10:00", "2026-06-01", "2026-06-01", null, null, true)]
    [InlineData("Todos os dias", "2026-06-01 07:59", null, null, "08:00", "10:00", false)]
    [InlineData("Todos os dias", "2026-06-01 08:00", null, null, "08:00", "10:00", true)]
    [InlineData("Todos os dias", "2026-06-01 10:00", null, null, "08:00", "10:00", false)]
    public void IsEligible_follows_contract_dates_day_preset_and_daily_window(
        string preset, string now, string? contractStart, string? contractEnd, string? dailyStart, string? dailyEnd, bool expected)
    {
        var sponsor = Sponsor() with
        {
            SchedulePreset = preset,
            ContractStart = contractStart is null ? null : DateOnly.Parse(contractStart),
            ContractEnd = contractEnd is null ? null : DateOnly.Parse(contractEnd),
            DailyStart = dailyStart is null ? null : TimeOnly.Parse(dailyStart),
            DailyEnd = dailyEnd is null ? null : TimeOnly.Parse(dailyEnd)
        };

        Assert.Equal(expected, SponsorScheduleFactory.IsEligible(sponsor, DateTime.Parse(now)));
    }

    [Theory]
    [InlineData(false, 180, 15, 60)]
    [InlineData(true, 130, 20, 110)]
    public void Create_orders_active_sponsors_and_lets_unified_playback_override_timing(bool unified, int scheduleSeconds, int durationSeconds, int intervalSeconds)
    {
        // With unified playback on, the schedule interval is 130 seconds and every video runs 20
        // seconds at a 110-second interval. With it off, the interval is 180 seconds and each
        // sponsor keeps its own 15 and 60.
        var general = new LocalGeneralSettings(UnifiedPlayback: new UnifiedPlaybackSettings(Enabled: unified));
        var configuration = new PublishedPlayerConfiguration(1, LocalYouTubeSettings.Default, general,
            [Sponsor("B", sortOrder: 2), Sponsor("Off", isActive: false, sortOrder: 0), Sponsor("A", sortOrder: 1)]);

        var schedule = SponsorScheduleFactory.Create(configuration);

        Assert.Equal(TimeSpan.FromSeconds(scheduleSeconds), schedule.SponsorInterval);
        // The inactive sponsor is dropped even though its SortOrder is lowest, and the rest follow
        // SortOrder rather than the order they were given in.
        Assert.Equal(["A", "B"], schedule.Videos.Select(video => video.Name));
        Assert.All(schedule.Videos, video =>
        {
            Assert.Equal(TimeSpan.FromSeconds(durationSeconds), video.Duration);
            Assert.Equal(TimeSpan.FromSeconds(intervalSeconds), video.Interval);
        });
    }
}
