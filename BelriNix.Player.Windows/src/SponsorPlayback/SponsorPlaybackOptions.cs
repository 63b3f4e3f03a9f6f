namespace BelriNix.Player.Windows.SponsorPlayback;

/// <summary>
/// Limits for sponsor media: the folder every file must sit in, the largest file accepted and the
/// duration used when a clip names none.
/// </summary>
public sealed record SponsorPlaybackOptions(string? AllowedRootDirectory, long MaximumFileSizeBytes, TimeSpan DefaultDuration)
{
    /// <summary>The longest a sponsor may stay on screen, as SponsorVideo allows.</summary>
    public static readonly TimeSpan PlaybackCap = TimeSpan.FromSeconds(120);

    /// <summary>
    /// How long a clip may run before it is cut: its own duration, the default duration when it has
    /// none, and never more than <see cref="PlaybackCap"/>.
    /// </summary>
    public TimeSpan GetMaximumPlaybackDuration(TimeSpan requested)
    {
        var duration = requested > TimeSpan.Zero ? requested : DefaultDuration;
        return duration > PlaybackCap ? PlaybackCap : duration;
    }
}
