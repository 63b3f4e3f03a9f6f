/*
 * Reads playback history for a query and returns either a page of records or a dashboard summary.
 */
using BelriNix.Application.Models;

namespace BelriNix.Application.Abstractions;

public interface IPlaybackRecordRepository
{
    Task<PlaybackPage> QueryPlaybacksAsync(PlaybackQuery query, CancellationToken cancellationToken = default);
    Task<PlaybackDashboardSummary> GetPlaybackSummaryAsync(PlaybackQuery query, CancellationToken cancellationToken = default);
}
