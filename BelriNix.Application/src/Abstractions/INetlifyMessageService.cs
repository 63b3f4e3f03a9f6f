using BelriNix.Application.Models;

namespace BelriNix.Application.Abstractions;

/// <summary>
/// Acessa a fila pública de mensagens do Netlify.
/// </summary>
public interface INetlifyMessageService
{
    /// <summary>
    /// Reports whether the service can currently call the message queue; the connection state below
    /// gives the specific reason when it cannot.
    /// </summary>
    bool IsAuthorized { get; }

    /// <summary>Consolida falha de rede, chave revogada, instalação inexistente e licença bloqueada.</summary>
    NetlifyMessagesConnectionState LastConnectionState { get; }

    /// <summary>
    /// Lists messages still awaiting moderation, which are not yet approved or rejected.
    /// </summary>
    Task<IReadOnlyList<PublicMessageRecord>> GetPendingAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PublicMessageRecord>> GetApprovedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns false when the operation does not succeed, so callers check the result rather than
    /// catching an exception.
    /// </summary>
    Task<bool> ApproveAsync(string messageId, CancellationToken cancellationToken = default);

    Task<bool> RejectAsync(string messageId, CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(string messageId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Records that an approved message has been shown on screen, identified by the same id used
    /// for moderation.
    /// </summary>
    Task<bool> MarkDisplayedAsync(string messageId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Obtém a imagem de uma mensagem com seu tipo MIME; null quando não houver imagem.
    /// </summary>
    Task<(byte[] Content, string ContentType)?> GetImageAsync(
        string messageId,
        CancellationToken cancellationToken = default);
}
