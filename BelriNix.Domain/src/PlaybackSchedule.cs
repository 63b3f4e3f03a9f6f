/*
 * Pairs a sponsor interval of at least 30 seconds with a snapshot of the active videos.
 */
namespace BelriNix.Domain.Entities;

public sealed class PlaybackSchedule
{
    public TimeSpan SponsorInterval { get; }
    public IReadOnlyList<SponsorVideo> Videos { get; }

    public PlaybackSchedule(TimeSpan sponsorInterval, IEnumerable<SponsorVideo> videos)
    {
        if (sponsorInterval < TimeSpan.FromSeconds(30)) throw new ArgumentOutOfRangeException(nameof(sponsorInterval));
        ArgumentNullException.ThrowIfNull(videos);

        SponsorInterval = sponsorInterval;
        // Filtered once here, so later Activate or Deactivate calls leave this list unchanged.
        Videos = videos.Where(v => v.IsActive).ToArray();
    }
}
