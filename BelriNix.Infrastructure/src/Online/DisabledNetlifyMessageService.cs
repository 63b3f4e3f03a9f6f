/*
 * Stands in for the online message service with no network access: both list reads return empty
 * lists, the approve, reject, delete and mark-displayed calls report false, and the image fetch
 * returns null. No state is held, so calls can come in any order.
 */
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;

namespace BelriNix.Infrastructure.Online;

public sealed class DisabledNetlifyMessageService : INetlifyMessageService
{
    /// <summary>
    /// Constant false, since nothing here holds credentials that could change it.
    /// </summary>
    public bool IsAuthorized => false;

    /// <summary>
    /// Unknown rather than a failure state, since no connection is ever attempted.
    /// </summary>
    public NetlifyMessagesConnectionState LastConnectionState =>
        NetlifyMessagesConnectionState.Unknown;

    /// <summary>
    /// Array.Empty gives a shared empty array, so callers get an empty, non-null list; the
    /// cancellation token is ignored.
    /// </summary>
    public Task<IReadOnlyList<PublicMessageRecord>> GetPendingAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<PublicMessageRecord>>(Array.Empty<PublicMessageRecord>());

    public Task<IReadOnlyList<PublicMessageRecord>> GetApprovedAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<PublicMessageRecord>>(Array.Empty<PublicMessageRecord>());

    /// <summary>
    /// False is returned for any messageId, including null or empty, without checking or looking it
    /// up.
    /// </summary>
    public Task<bool> ApproveAsync(string messageId, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    public Task<bool> RejectAsync(string messageId, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    public Task<bool> DeleteAsync(string messageId, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    public Task<bool> MarkDisplayedAsync(string messageId, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    /// <summary>
    /// Null means no image; callers must handle it as the normal result here.
    /// </summary>
    public Task<(byte[] Content, string ContentType)?> GetImageAsync(string messageId, CancellationToken cancellationToken = default) =>
        Task.FromResult<(byte[] Content, string ContentType)?>(null);
}
