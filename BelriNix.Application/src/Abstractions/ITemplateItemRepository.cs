using BelriNix.Application.Models;

namespace BelriNix.Application.Abstractions;

/// <summary>
/// Persistência local dos templates visuais.
/// </summary>
public interface ITemplateItemRepository
{
    Task<IReadOnlyList<LocalTemplateItem>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Inserts or replaces a template by its id.
    /// </summary>
    Task UpsertAsync(LocalTemplateItem template, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Moves a template within the stored order; the sign of direction gives the way it moves.
    /// </summary>
    Task ReorderAsync(Guid id, int direction, CancellationToken cancellationToken = default);

    Task AddPlaybackAsync(TemplatePlaybackRecord record, CancellationToken cancellationToken = default);

    /// <summary>
    /// Summarises playback by exhibition type over a range of whole dates.
    /// </summary>
    Task<ExhibitionTypeSummary> GetExhibitionTypeSummaryAsync(
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns one page of template plays matching the query. SponsorId does not apply, and every
    /// template play counts as completed, so any other Status matches none.
    /// </summary>
    Task<TemplatePlaybackPage> QueryPlaybackHistoryAsync(PlaybackQuery query, CancellationToken cancellationToken = default);

    Task<TemplatePlaybackSummary> GetPlaybackSummaryAsync(PlaybackQuery query, CancellationToken cancellationToken = default);
}
