using System.Globalization;
using System.Net;
using System.Text.Json;

namespace BelriNix.Player.Windows.Iptv;

/// <summary>
/// Cliente da API de player Xtream (<c>player_api.php</c>): login, categorias e canais ao vivo, e o
/// endereço de reprodução de cada canal.
/// </summary>
public sealed class XtreamClient
{
    private readonly HttpClient _httpClient;

    public XtreamClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>True for an absolute http or https address with a host.</summary>
    public static bool IsValidServerUrl(string value) =>
        Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        && uri.Host.Length > 0;

    /// <summary>True when the server is reached over https.</summary>
    public static bool IsEncryptedServerUrl(string value) =>
        Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>Logs in; throws <see cref="XtreamAuthenticationException"/> when the server refuses the account.</summary>
    public async Task AuthenticateAsync(XtreamConnection connection, CancellationToken cancellationToken)
    {
        await GetAccountInfoAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the account from the login reply. A refused login, or an account whose status is not
    /// "Active" (expired, banned, disabled), throws <see cref="XtreamAuthenticationException"/>.
    /// </summary>
    public async Task<XtreamAccountInfo> GetAccountInfoAsync(XtreamConnection connection, CancellationToken cancellationToken)
    {
        var root = await GetJsonAsync(connection, null, cancellationToken).ConfigureAwait(false);
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("user_info", out var user) || user.ValueKind != JsonValueKind.Object)
        {
            throw new XtreamAuthenticationException();
        }

        var status = Text(user, "status");
        var expires = long.TryParse(Text(user, "exp_date"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)
            ? DateTimeOffset.FromUnixTimeSeconds(seconds)
            : (DateTimeOffset?)null;
        var info = new XtreamAccountInfo(Text(user, "auth") == "1", status, expires, StreamingServer(root));
        if (!info.Authenticated || (status is not null && !status.Equals("Active", StringComparison.OrdinalIgnoreCase)))
        {
            throw new XtreamAuthenticationException();
        }

        return info;
    }

    /// <summary>Live TV categories (<c>get_live_categories</c>), one per id.</summary>
    public async Task<IReadOnlyList<XtreamCategory>> GetLiveCategoriesAsync(XtreamConnection connection, CancellationToken cancellationToken)
    {
        var items = await GetListAsync(connection, "get_live_categories", cancellationToken).ConfigureAwait(false);
        // Callers index categories by id, so a repeated id keeps only its first entry.
        return items
            .Select(item => new XtreamCategory(Text(item, "category_id") ?? "", Text(item, "category_name") ?? ""))
            .DistinctBy(category => category.CategoryId, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Live channels (<c>get_live_streams</c>); entries without a stream id are skipped.</summary>
    public async Task<IReadOnlyList<XtreamChannel>> GetLiveStreamsAsync(XtreamConnection connection, CancellationToken cancellationToken)
    {
        var items = await GetListAsync(connection, "get_live_streams", cancellationToken).ConfigureAwait(false);
        // A channel without a category gets the empty id, because callers look categories up by it.
        return items
            .Where(item => Text(item, "stream_id") is not null)
            .Select(item => new XtreamChannel(
                Text(item, "stream_id")!,
                Text(item, "name") ?? "",
                Text(item, "category_id") ?? "",
                Text(item, "stream_icon"),
                Text(item, "container_extension")))
            .ToList();
    }

    /// <summary>Playback address of a live channel: <c>{server}/live/{user}/{password}/{streamId}.{extension}</c>.</summary>
    public Uri CreatePlaybackUri(XtreamConnection connection, string streamId, string extension) =>
        new($"{connection.ServerUrl.TrimEnd('/')}/live/{Uri.EscapeDataString(connection.Username)}/"
            + $"{Uri.EscapeDataString(connection.Password)}/{Uri.EscapeDataString(streamId)}.{extension}");

    private async Task<List<JsonElement>> GetListAsync(XtreamConnection connection, string action, CancellationToken cancellationToken)
    {
        var root = await GetJsonAsync(connection, action, cancellationToken).ConfigureAwait(false);
        // A refused account answers the action with the login object instead of a list.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("user_info", out _))
        {
            throw new XtreamAuthenticationException();
        }

        if (root.ValueKind != JsonValueKind.Array)
        {
            throw new IOException("Resposta inesperada do servidor Xtream.");
        }

        return root.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).ToList();
    }

    private async Task<JsonElement> GetJsonAsync(XtreamConnection connection, string? action, CancellationToken cancellationToken)
    {
        var address = $"{connection.ServerUrl.TrimEnd('/')}/player_api.php?username={Uri.EscapeDataString(connection.Username)}"
            + $"&password={Uri.EscapeDataString(connection.Password)}" + (action is null ? "" : "&action=" + action);
        try
        {
            using var response = await _httpClient.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new XtreamAuthenticationException();
            }

            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            return document.RootElement.Clone();
        }
        catch (JsonException exception)
        {
            throw new IOException("Resposta inválida do servidor Xtream.", exception);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as a cancellation the caller did not ask for.
            throw new XtreamServerUnavailableException("timeout");
        }
    }

    /// <summary>Streaming address from <c>server_info</c>, or null when the reply does not name one.</summary>
    private static string? StreamingServer(JsonElement root)
    {
        if (!root.TryGetProperty("server_info", out var server) || server.ValueKind != JsonValueKind.Object || Text(server, "url") is not { } host)
        {
            return null;
        }

        var protocol = Text(server, "server_protocol") ?? "http";
        var port = Text(server, protocol == "https" ? "https_port" : "port");
        return port is null ? $"{protocol}://{host}" : $"{protocol}://{host}:{port}";
    }

    /// <summary>Xtream servers send ids and flags as strings or numbers; both are read as text.</summary>
    private static string? Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? value.ToString()
            : null;
}
