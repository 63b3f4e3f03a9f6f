/*
 * Receives playback notifications: sponsor video start and completion times, and failures named by
 * component and code.
 */
namespace BelriNix.Application.Abstractions;

public interface IPlaybackEventSink
{
    Task SponsorStartedAsync(Guid sponsorVideoId, DateTimeOffset startedAt, CancellationToken cancellationToken);
    Task SponsorCompletedAsync(Guid sponsorVideoId, DateTimeOffset completedAt, CancellationToken cancellationToken);
    Task FailureAsync(string component, string code, CancellationToken cancellationToken);
}
