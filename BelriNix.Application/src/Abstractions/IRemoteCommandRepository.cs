/*
 * Remote command store: lists pending commands, tries to enqueue one with a bool result, and sets
 * a command's status with an optional failure reason.
 */
using BelriNix.Application.Models;

namespace BelriNix.Application.Abstractions;

public interface IRemoteCommandRepository
{
    Task<IReadOnlyList<RemoteCommand>> GetPendingAsync(CancellationToken cancellationToken = default);
    Task<bool> TryEnqueueAsync(RemoteCommand command, CancellationToken cancellationToken = default);
    Task UpdateStatusAsync(Guid id, RemoteCommandStatus status, string? failureReason, CancellationToken cancellationToken = default);
}
