/*
 * Records sponsor video plays that failed or were interrupted, each with a timestamp and a text
 * reason.
 */
namespace BelriNix.Application.Abstractions;

public interface ISponsorPlaybackRecordSink
{
    Task SponsorFailedAsync(Guid sponsorVideoId, DateTimeOffset occurredAt, string reason, CancellationToken cancellationToken);
    Task SponsorInterruptedAsync(Guid sponsorVideoId, DateTimeOffset occurredAt, string reason, CancellationToken cancellationToken);
}
