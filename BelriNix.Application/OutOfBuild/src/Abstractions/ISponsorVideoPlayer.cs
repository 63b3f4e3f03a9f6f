/*
 * Contract for a sponsor video player: async steps to initialize, preload, show, await completion,
 * hide and stop a video, plus playing-state properties and completion and failure events.
 */
using BelriNix.Domain.Entities;

namespace BelriNix.Application.Abstractions;

public sealed record SponsorPlaybackCompletedEventArgs(
    Guid VideoId,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt);

/// <summary>
/// VideoId is nullable here, unlike in the completed event, so a failure can be reported with no
/// video id.
/// </summary>
public sealed record SponsorPlaybackFailedEventArgs(Guid? VideoId, DateTimeOffset OccurredAt, string Reason);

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

    event EventHandler<SponsorPlaybackCompletedEventArgs>? PlaybackCompleted;
    event EventHandler<SponsorPlaybackFailedEventArgs>? PlaybackFailed;
}
