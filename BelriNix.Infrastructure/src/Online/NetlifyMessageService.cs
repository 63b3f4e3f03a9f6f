using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;
using BelriNix.Application.Services;

namespace BelriNix.Infrastructure.Online;

/// <summary>
/// Cliente HTTP do cliente desktop para Netlify Functions de moderação
/// de mensagens públicas (<c>get-pending-messages</c>,
/// <c>get-approved-messages</c>, <c>approve-message</c>,
/// <c>reject-message</c>, <c>delete-message</c>, <c>mark-message-displayed</c>,
/// <c>get-message-image</c>).
///
/// O serviço mantém apenas o status mais recente das listagens em
/// <see cref="LastConnectionState"/>, para a UI do app desktop.
/// </summary>
public sealed class NetlifyMessageService : INetlifyMessageService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching. The list parsing
    /// and the action request bodies both use them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Root das Netlify Functions de mensagens.
    /// </summary>
    public const string OfficialFunctionsBaseUrl = "https://www.player-messages.example/.netlify/functions";

    /// <summary>
    /// Limite defensivo do tamanho da imagem aceito pelo cliente para evitar OOM
    /// caso a Netlify Function retorne um corpo inesperadamente grande.
    /// </summary>
    private const long MaxImageBytes = 4 * 1024 * 1024L;

    private readonly HttpClient _httpClient;
    /// <summary>
    /// This is the upper-case form sent in every query string and POST body. Each listed record is
    /// compared against it case-insensitively.
    /// </summary>
    private readonly string _installationIdText;
    /// <summary>
    /// The delegate is called on every request, not cached, so a token replaced after reactivation
    /// is picked up by the next call.
    /// </summary>
    private readonly Func<string> _deviceToken;
    private readonly Guid _installationId;
    private readonly IDeviceRequestProof? _deviceProof;

    /// <summary>
    /// Only ListAsync writes this field. Image and action calls never change it.
    /// </summary>
    private NetlifyMessagesConnectionState _lastConnectionState;

    public NetlifyMessageService(HttpClient httpClient, Guid installationId, Func<string> deviceToken, IDeviceRequestProof? deviceProof = null)
    {
        _httpClient = httpClient;
        _installationId = installationId;
        _deviceProof = deviceProof;
        // Guid.ToString() gives lowercase hex in "D" format, so this stores the same id with
        // upper-case hex digits.
        _installationIdText = _installationId.ToString().ToUpperInvariant();
        _deviceToken = deviceToken ?? throw new ArgumentNullException(nameof(deviceToken));
    }

    public bool IsAuthorized
    {
        get
        {
            return TryGetAuthorizationToken(out _);
        }
    }

    /// <summary>
    /// A missing token or empty installation id reports Unauthorized, whatever the last listing
    /// recorded.
    /// </summary>
    public NetlifyMessagesConnectionState LastConnectionState
        => IsAuthorized
            ? _lastConnectionState
            : NetlifyMessagesConnectionState.Unauthorized;

    /// <summary>
    /// Mensagens pendentes de moderação desta instalação. Retorna lista vazia
    /// em qualquer falha, registrando o status em <see cref="LastConnectionState"/>.
    ///
    /// Classificação da resposta:
    /// <list type="bullet">
    /// <item><description>401/403 → uma nova tentativa após 2s; se persistir, Unauthorized.</description></item>
    /// <item><description>404 → NotFound.</description></item>
    /// <item><description>Outros códigos sem sucesso → estado de erro do servidor.</description></item>
    /// <item><description>Falha de rede, timeout ou JSON inválido → Offline.</description></item>
    /// <item><description>Sucesso → Connected.</description></item>
    /// </list>
    /// </summary>
    public Task<IReadOnlyList<PublicMessageRecord>> GetPendingAsync(CancellationToken cancellationToken = default)
        => ListAsync("get-pending-messages", cancellationToken);

    /// <summary>
    /// Mensagens já aprovadas desta instalação. Mesmas regras de classificação
    /// de <see cref="GetPendingAsync"/>.
    /// </summary>
    public Task<IReadOnlyList<PublicMessageRecord>> GetApprovedAsync(CancellationToken cancellationToken = default)
        => ListAsync("get-approved-messages", cancellationToken);

    /// <summary>Aprova a mensagem pendente. Devolve <c>false</c> em qualquer
    /// resposta sem sucesso.</summary>
    public Task<bool> ApproveAsync(string messageId, CancellationToken cancellationToken = default)
        => PostActionAsync("approve-message", messageId, cancellationToken);

    /// <summary>Rejeita a mensagem.</summary>
    public Task<bool> RejectAsync(string messageId, CancellationToken cancellationToken = default)
        => PostActionAsync("reject-message", messageId, cancellationToken);

    /// <summary>Remove a mensagem.</summary>
    public Task<bool> DeleteAsync(string messageId, CancellationToken cancellationToken = default)
        => PostActionAsync("delete-message", messageId, cancellationToken);

    /// <summary>
    /// Marca a mensagem como exibida.
    /// </summary>
    public Task<bool> MarkDisplayedAsync(string messageId, CancellationToken cancellationToken = default)
        => PostActionAsync("mark-message-displayed", messageId, cancellationToken);

    /// <summary>
    /// Devolve os bytes e o tipo da imagem da mensagem (JPEG, PNG ou WebP), ou
    /// <c>null</c> em falha, tipo não suportado ou tamanho acima do limite.
    /// </summary>
    public async Task<(byte[] Content, string ContentType)?> GetImageAsync(string messageId, CancellationToken cancellationToken = default)
    {
        if (!TryGetAuthorizationToken(out string authorizationToken))
        {
            return null;
        }

        try
        {
            // Both values are escaped, so a message id containing '&' or '=' cannot add extra
            // query parameters.
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{OfficialFunctionsBaseUrl}/get-message-image?installationId={Uri.EscapeDataString(_installationIdText)}&id={Uri.EscapeDataString(messageId)}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authorizationToken);
            if (_deviceProof != null)
            {
                await _deviceProof!.ApplyAsync(request, _installationId, authorizationToken, cancellationToken).ConfigureAwait(false);
            }

            // ResponseHeadersRead returns once the headers arrive, so the length and type checks
            // below run before the body is buffered.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var contentLength = response.Content.Headers.ContentLength;
            // A response without Content-Length passes this check. The length check after reading
            // still covers it.
            if (contentLength.HasValue && contentLength.Value > MaxImageBytes)
            {
                return null;
            }

            // MediaType drops parameters such as charset. A missing header becomes octet-stream,
            // which the allow-list below refuses.
            var contentType = response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
            if (contentType != "image/jpeg"
                && contentType != "image/png"
                && contentType != "image/webp")
            {
                return null;
            }

            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            // This covers bodies sent without Content-Length or with a smaller declared length.
            // The body has already been fully read by this point.
            return bytes.Length <= MaxImageBytes ? (bytes, contentType) : null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Envia a requisição GET de listagem e devolve a response sem ler o
    /// Content, porque o caller decide pelo status code antes de desserializar.
    /// </summary>
    private async Task<HttpResponseMessage> SendListRequestAsync(string function, string authorizationToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{OfficialFunctionsBaseUrl}/{function}?installationId={Uri.EscapeDataString(_installationIdText)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authorizationToken);
        if (_deviceProof != null)
        {
            await _deviceProof!.ApplyAsync(request, _installationId, authorizationToken, cancellationToken).ConfigureAwait(false);
        }
        // The response is returned undisposed. The caller owns it and must dispose it on every
        // path.
        return await _httpClient.SendAsync(request, cancellationToken);
    }

    private async Task<IReadOnlyList<PublicMessageRecord>> ListAsync(string function, CancellationToken cancellationToken)
    {
        if (!TryGetAuthorizationToken(out string authorizationToken))
        {
            return Array.Empty<PublicMessageRecord>();
        }

        try
        {
            // This is not under using, because the retry may replace it. Both the first and the
            // replacing response are disposed.
            var response = await SendListRequestAsync(function, authorizationToken, cancellationToken);
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            {
                // The first response must be disposed before the variable is overwritten, or it
                // would never be released.
                response.Dispose();
                // Cancelling during this wait throws TaskCanceledException, which ends up as
                // Offline, not Unauthorized.
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                // The token is read again so that one refreshed during the wait is used for the
                // single retry.
                if (!TryGetAuthorizationToken(out authorizationToken))
                {
                    _lastConnectionState = NetlifyMessagesConnectionState.Unauthorized;
                    return Array.Empty<PublicMessageRecord>();
                }

                response = await SendListRequestAsync(function, authorizationToken, cancellationToken);
            }

            using (response)
            {
                // Reached after the one retry still gets 401/403. There is no third attempt.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    _lastConnectionState = NetlifyMessagesConnectionState.Unauthorized;
                    return Array.Empty<PublicMessageRecord>();
                }

                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    _lastConnectionState = NetlifyMessagesConnectionState.NotFound;
                    return Array.Empty<PublicMessageRecord>();
                }

                if (!response.IsSuccessStatusCode)
                {
                    // Any other failure, such as 429 or 500, counts as Reachable because the
                    // server did answer.
                    _lastConnectionState = NetlifyMessagesConnectionState.Reachable;
                    return Array.Empty<PublicMessageRecord>();
                }

                // Connected is set only after the body parses. Invalid JSON jumps to the
                // JsonException handler and records Offline.
                var parsed = await response.Content.ReadFromJsonAsync<ListResponse>(JsonOptions, cancellationToken);
                _lastConnectionState = NetlifyMessagesConnectionState.Connected;
                // Records belonging to other installations are dropped. A null body or missing
                // "messages" array gives an empty list.
                return parsed?.Messages?.Where(m => IsCurrentInstallation(m)).ToList() ?? (IReadOnlyList<PublicMessageRecord>)Array.Empty<PublicMessageRecord>();
            }
        }
        catch (HttpRequestException)
        {
            _lastConnectionState = NetlifyMessagesConnectionState.Offline;
            return Array.Empty<PublicMessageRecord>();
        }
        catch (TaskCanceledException)
        {
            _lastConnectionState = NetlifyMessagesConnectionState.Offline;
            return Array.Empty<PublicMessageRecord>();
        }
        catch (JsonException)
        {
            _lastConnectionState = NetlifyMessagesConnectionState.Offline;
            return Array.Empty<PublicMessageRecord>();
        }
    }

    private async Task<bool> PostActionAsync(string function, string messageId, CancellationToken cancellationToken)
    {
        if (!TryGetAuthorizationToken(out string authorizationToken))
        {
            return false;
        }

        try
        {
            // The body is {"installationId": ..., "id": ...}. The anonymous type's names already
            // match the camelCase policy.
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{OfficialFunctionsBaseUrl}/{function}")
            {
                Content = JsonContent.Create(new { installationId = _installationIdText, id = messageId }, options: JsonOptions),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authorizationToken);
            if (_deviceProof != null)
            {
                await _deviceProof!.ApplyAsync(request, _installationId, authorizationToken, cancellationToken).ConfigureAwait(false);
            }
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // Any non-success status gives false, and the response body is ignored.
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    private bool TryGetAuthorizationToken(out string authorizationToken)
    {
        // A null token from the delegate is treated as empty, so the check below fails instead of
        // throwing.
        authorizationToken = _deviceToken() ?? "";
        // A token with any inner whitespace is refused, so it never becomes a Bearer value that
        // would split in the header.
        return _installationId != Guid.Empty
            && !string.IsNullOrWhiteSpace(authorizationToken)
            && !authorizationToken.Any(char.IsWhiteSpace);
    }

    /// <summary>
    /// Indica se a mensagem pertence a esta instalação.
    /// </summary>
    private bool IsCurrentInstallation(PublicMessageRecord r) =>
        string.Equals(r.InstallationId, _installationIdText, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Formato da resposta das listagens (<c>{messages:[…]}</c>).
    /// </summary>
    private sealed record ListResponse(
        [property: JsonPropertyName("messages")] List<PublicMessageRecord>? Messages);
}
