/*
 * Loads the list of special screen messages and saves one message at a time.
 */
using BelriNix.Application.Models;

namespace BelriNix.Application.Abstractions;

public interface ISpecialMessageRepository
{
    Task<IReadOnlyList<SpecialScreenMessage>> GetMessagesAsync(CancellationToken token = default);

    Task SaveMessageAsync(SpecialScreenMessage message, CancellationToken token = default);
}
