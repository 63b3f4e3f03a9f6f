/*
 * Declares async storage for sponsor items: read them all, insert or update one, and delete one by
 * Guid id.
 */
using BelriNix.Application.Models;

namespace BelriNix.Application.Abstractions;

public interface ISponsorVideoRepository
{
    Task<IReadOnlyList<LocalSponsorItem>> GetAllAsync(CancellationToken cancellationToken = default);
    Task UpsertAsync(LocalSponsorItem sponsor, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
