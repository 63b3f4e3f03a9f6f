/*
 * Contract for a sponsor video player: initialize, preload and show a video, await its completion,
 * hide or stop it, and expose playing state, the current video id, and completion and failure
 * events.
 */
using BelriNix.Domain.Entities;

namespace BelriNix.Application.Abstractions;

public interface ISponsorVideoPlayer
{
    Task InitializeAsync(CancellationToken cancellationToken);
    Task PreloadAsync(SponsorVideo video, CancellationToken cancellationToken);
    Task ShowAsync(SponsorVideo video, CancellationToken cancellationToken);
    Task WaitForCompletionAsync(CancellationToken cancellationToken);
    Task HideAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);

    bool IsPlaying { get; }
    Guid? CurrentVideoId { get; }

    /// <summary>
    /// Both events are nullable, so raising code must check for subscribers.
    /// </summary>
    event EventHandler<SponsorPlaybackCompletedEventArgs>? PlaybackCompleted;
    event EventHandler<SponsorPlaybackFailedEventArgs>? PlaybackFailed;
}
