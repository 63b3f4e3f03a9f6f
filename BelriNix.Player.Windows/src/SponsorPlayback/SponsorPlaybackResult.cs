namespace BelriNix.Player.Windows.SponsorPlayback;

/// <summary>
/// How one sponsor play ended: the cap it ran under, how long it actually ran and whether the cap
/// cut it off.
/// </summary>
public sealed record SponsorPlaybackResult(Guid VideoId, TimeSpan MaximumDuration, TimeSpan ActualDuration, bool TimedOut);
