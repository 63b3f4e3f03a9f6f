/*
 * Immutable records carry playback data: list items pairing a record with display details, a page
 * of them with paging counts, dashboard totals, and a template playback row.
 */
using BelriNix.Domain.Entities;

namespace BelriNix.Application.Models;

public sealed record PlaybackListItem(
    SponsorPlaybackRecord Record,
    string SponsorName,
    string ContentName,
    string OriginalFileName,
    int ExpectedDurationSeconds,
    bool CountsTowardGoal);

public sealed record PlaybackPage(
    IReadOnlyList<PlaybackListItem> Items,
    int TotalCount,
    int Page,
    int PageSize)
{
    /// <summary>
    /// Rounds a partial last page up and never reports fewer than one page: 45 items at 20 per page
    /// gives 2.25, so 3; zero items gives 1.
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));
}

public sealed record PlaybackDashboardSummary(
    int Total,
    int Completed,
    int Failed,
    int Interrupted,
    int ManualTests,
    int ActiveSponsors,
    int TotalAdvertisingSeconds,
    DateTimeOffset? LastValidPlayback);

public sealed record TemplatePlaybackRecord(
    Guid Id,
    Guid TemplateId,
    string DeviceId,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset? FinishedAtUtc,
    DateOnly LocalDate,
    TimeOnly LocalTime,
    int DurationSeconds,
    bool WasManualTest,
    string ApplicationVersion,
    DateTimeOffset CreatedAtUtc);
