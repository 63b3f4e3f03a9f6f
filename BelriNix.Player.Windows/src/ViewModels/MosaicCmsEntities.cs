/*
 * Immutable records carrying upcoming playback slots, sponsor goal progress, alerts, daily chart
 * bars, report history rows and per-client report totals; only the client summary adds logic,
 * formatting its screen time.
 */
namespace BelriNix.Player.Windows.ViewModels;

public sealed record UpcomingPlaybackItem(
    string Position,
    string SponsorName,
    int DurationSeconds,
    int Priority,
    string Reason);

public sealed record SponsorGoalItem(
    string Name,
    int Goal,
    int Completed,
    int Remaining,
    decimal Percentage,
    string Status);

public sealed record OperationalAlert(
    string Title,
    string Message,
    string Severity);

public sealed record DailyPlaybackBar(
    string Label,
    int Count,
    double Height);

public sealed record ReportHistoryItem(
    DateOnly LocalDate,
    TimeOnly LocalTime,
    string ContentType,
    string ClientName,
    string ContentName,
    int DurationSeconds,
    string Status,
    string DeviceId);

public sealed record ClientReportSummary(
    string ClientName,
    int Insertions,
    int ScreenTimeSeconds,
    double AveragePerDay)
{
    /// <summary>
    /// Switches units at one hour: 5400 seconds gives "1.5 h", 1800 seconds gives "30.0 min"; N1
    /// formatting follows the current culture.
    /// </summary>
    public string ScreenTimeText =>
        TimeSpan.FromSeconds(ScreenTimeSeconds).TotalHours >= 1
            ? $"{TimeSpan.FromSeconds(ScreenTimeSeconds).TotalHours:N1} h"
            : $"{ScreenTimeSeconds / 60d:N1} min";
}
