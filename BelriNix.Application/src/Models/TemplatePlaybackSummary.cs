/*
 * Immutable records carrying template playback counts, screen seconds and the last valid playback,
 * plus video-versus-template exhibition counts.
 */
namespace BelriNix.Application.Models;

public sealed record TemplatePlaybackSummary(
    int Total,
    int Completed,
    int ManualTests,
    int TotalScreenSeconds,
    DateTimeOffset? LastValidPlayback);

public sealed record ExhibitionTypeSummary(
    int VideoCount,
    int TemplateCount);
