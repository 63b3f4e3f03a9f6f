/*
 * Local sponsor item store: reads every item, inserts or updates an item through a single upsert
 * call, and deletes an item by its Guid id.
 */
using BelriNix.Application.Models;

namespace BelriNix.Application.Abstractions;

/// <summary>
/// Persistência local dos vídeos de patrocinador.
/// </summary>
public interface ISponsorVideoRepository
{
    Task<IReadOnlyList<LocalSponsorItem>> GetAllAsync(CancellationToken cancellationToken = default);

    Task UpsertAsync(LocalSponsorItem sponsor, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
