/*
 * Immutable records with value equality that hold logo settings, single playback entries and a
 * playback summary whose Recent list holds those entries.
 */
namespace BelriNix.Player.Windows.Services;

/// <summary>
/// Callers may omit the last three values, which default to 7, 0 and "Sem cliente".
/// </summary>
public sealed record RemoteLogoInventoryItem(
    Guid Id,
    string Name,
    bool Active,
    string Status,
    int DurationSeconds,
    string Transition,
    string Position,
    int OpacityPercent,
    int IntervalSeconds = 7,
    int SortOrder = 0,
    string ClientName = "Sem cliente");

/// <summary>
/// FinishedAtUtc may be null, and ContentType defaults to "video".
/// </summary>
public sealed record RemotePlaybackReportItem(
    Guid Id,
    Guid SponsorId,
    string SponsorName,
    string ContentName,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset? FinishedAtUtc,
    int DurationSeconds,
    string Status,
    bool Completed,
    bool ManualTest,
    bool CountsTowardGoal,
    string ContentType = "video",
    string ClientName = "Sem cliente");

/// <summary>
/// Nothing here computes the counts and totals; callers pass them in.
/// </summary>
public sealed record RemotePlaybackReport(
    int Total,
    int Completed,
    int Failed,
    int Interrupted,
    int ManualTests,
    int TotalAdvertisingSeconds,
    DateTimeOffset? LastValidPlayback,
    IReadOnlyList<RemotePlaybackReportItem> Recent);
