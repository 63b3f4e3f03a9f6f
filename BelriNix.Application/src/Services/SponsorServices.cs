/*
 * Builds the sponsor playback schedule from a published configuration and holds the static checks
 * that decide whether a local sponsor may play now and what kind of media file it has. When
 * unified playback is enabled, fixed settings replace each sponsor's own timing and the general
 * interval. Eligibility layers date, weekday and daily-window checks on top of the operational
 * flags.
 */
using BelriNix.Application.Models;
using BelriNix.Domain.Entities;

namespace BelriNix.Application.Services;

public static class SponsorScheduleFactory
{
    public static PlaybackSchedule Create(PublishedPlayerConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Only active sponsors are kept; OrderBy is stable, so equal SortOrder values keep their
        // configuration order.
        var sponsors=configuration.Sponsors.Where(item=>item.IsActive).OrderBy(item=>item.SortOrder).ToArray();
        var unified=configuration.General.UnifiedPlayback;
        var sponsorItems=sponsors.Select((item,index)=>
        {
            // With unified playback on, every sponsor gets the same shared gap and duration and
            // its own values are ignored.
            var interval=unified!=null&&unified.Enabled?UnifiedPlaybackSettings.GapAfterSponsorSeconds:item.IntervalSeconds;
            var duration=unified!=null&&unified.Enabled?UnifiedPlaybackSettings.SponsorDurationSeconds:item.DurationSeconds;
            return new SponsorVideo(item.Id,item.Name,item.LocalPath,TimeSpan.FromSeconds(duration),item.Sha256,true,TimeSpan.FromSeconds(interval));
        });
        // The cycle length follows the same switch: the unified cycle when enabled, else the
        // general default interval.
        return new(TimeSpan.FromSeconds(unified!=null&&unified.Enabled?UnifiedPlaybackSettings.CycleSeconds:configuration.General.DefaultIntervalSeconds),sponsorItems);
    }

    /// <summary>
    /// Active, not deleted and under an active contract; the day and time rules are left to
    /// IsEligible.
    /// </summary>
    public static bool IsOperational(LocalSponsorItem item)=>item.IsActive&&!item.IsDeleted&&item.ContractActive;

    /// <summary>
    /// Operational, inside the contract dates, on a day of the schedule preset and inside the daily
    /// window; an open start or end of the window is not checked.
    /// </summary>
    public static bool IsEligible(LocalSponsorItem item,DateTime now)
    {
        if(!IsOperational(item))return false;
        var today=DateOnly.FromDateTime(now);
        // Dates are compared by day with both bounds inclusive, so a contract ending today still
        // passes.
        if(item.ContractStart is {} start&&today<start||item.ContractEnd is {} end&&today>end)return false;
        var weekend=now.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
        // Presets match by exact, case-sensitive text; any other value allows every day of the
        // week.
        if(item.SchedulePreset=="Segunda a sexta"&&weekend||item.SchedulePreset=="Fim de semana"&&!weekend)return false;
        var time=TimeOnly.FromDateTime(now);
        // The start is inclusive and the end exclusive: with DailyEnd 18:00, a time of exactly
        // 18:00 fails.
        return (item.DailyStart is not {} from||time>=from)&&(item.DailyEnd is not {} to||time<to);
    }
}

public static class SponsorMedia
{
    public static bool IsStillImage(string path)
    {
        // Matching ignores case, so ".PNG" passes; a path without an extension gives an empty
        // string and fails.
        var extension=Path.GetExtension(path).ToLowerInvariant();
        return extension is ".png" or ".jpg" or ".jpeg";
    }

    public static bool IsVideo(string path)
    {
        var extension=Path.GetExtension(path).ToLowerInvariant();
        return extension is ".mp4" or ".mov" or ".avi" or ".mkv" or ".webm";
    }

    public static bool HasImageHeader(ReadOnlySpan<byte> header)
    {
        // Headers shorter than eight bytes fail even when the three-byte check alone would match.
        if(header.Length<8)return false;
        ReadOnlySpan<byte> png=[137,80,78,71,13,10,26,10];
        return header[..8].SequenceEqual(png)||header[0]==0xFF&&header[1]==0xD8&&header[2]==0xFF;
    }
}
