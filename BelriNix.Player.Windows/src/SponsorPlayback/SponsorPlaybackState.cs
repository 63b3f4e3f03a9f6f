namespace BelriNix.Player.Windows.SponsorPlayback;

/// <summary>The states SponsorVideoPlayer moves through, from creation to disposal.</summary>
public enum SponsorPlaybackState
{
    Uninitialized,
    Ready,
    Preloaded,
    Playing,
    Hidden,
    Faulted,
    Disposed
}
