/*
 * Asks the license server for this installation's license and turns the reply into an updated
 * LicenseState. The installation id goes out upper-cased as a query parameter. The reply is
 * size-limited and parsed as JSON. TryValidate then checks status, installation id, key id,
 * algorithm, timestamps and an Ed25519 signature over a canonical form of the response. Failures
 * return the incoming state with a FailureReason instead of throwing. LastValidatedAtUtc moves
 * only on success, on a non-success status code, or when a parsed reply fails the checks.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;
using BelriNix.Application.Services;

namespace BelriNix.Infrastructure.Online;

public sealed class NetlifyLicenseValidationService : ILicenseValidationService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// 8 * 1024 = 8192 bytes; it applies both to the declared Content-Length and to the bytes
    /// actually read.
    /// </summary>
    private const long MaxResponseBytes = 8 * 1024; // 8 KiB hard ceiling for license responses.

    private readonly HttpClient _httpClient;
    private readonly OnlineLicenseConfig _config;
    private readonly IEd25519PublicKeyVerifier _verifier;

    public NetlifyLicenseValidationService(
        HttpClient httpClient,
        OnlineLicenseConfig config,
        IEd25519PublicKeyVerifier verifier)
    {
        _httpClient = httpClient;
        _config = config;
        _verifier = verifier;
    }

    public bool IsEnabled => _config.Enabled;

    public async Task<LicenseState> ValidateAsync(LicenseState current, CancellationToken cancellationToken = default)
    {
        // With licensing switched off or endpoint or public key blank, no request is made and only
        // FailureReason changes.
        if (!_config.Enabled || string.IsNullOrWhiteSpace(_config.Endpoint) || string.IsNullOrWhiteSpace(_config.PublicKeyPem))
        {
            return current with { FailureReason = "Licença oficial não configurada." };
        }

        var now = DateTimeOffset.UtcNow;
        // The id is upper-cased before sending; the echoed id is later compared ignoring case.
        var installationIdText = current.InstallationId.ToString().ToUpperInvariant();
        var url = $"{_config.Endpoint}?installationId={Uri.EscapeDataString(installationIdText)}";

        HttpResponseMessage response;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // ResponseContentRead buffers the whole body before SendAsync returns. Transport
            // errors and timeouts, which surface as TaskCanceledException, become a failure reason
            // without touching LastValidatedAtUtc.
            response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return current with { FailureReason = $"Não foi possível confirmar a licença pela internet ({exception.GetType().Name})." };
        }

        if (!response.IsSuccessStatusCode)
        {
            // The server did answer, so the attempt is recorded as a validation time even though
            // the state stays unchanged.
            return current with
            {
                FailureReason = $"Servidor de licença recusou a consulta ({(int)response.StatusCode}).",
                LastValidatedAtUtc = now
            };
        }

        var contentLength = response.Content.Headers.ContentLength;
        // The pattern is false when no Content-Length is sent, so such responses are limited only
        // by the byte count after reading.
        if (contentLength is > MaxResponseBytes)
        {
            return current with { FailureReason = "Resposta do servidor de licença excede o tamanho máximo aceito." };
        }

        var rawBody = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        if (rawBody.Length > MaxResponseBytes)
        {
            return current with { FailureReason = "Resposta do servidor de licença excede o tamanho máximo aceito." };
        }

        NetlifyLicenseResponse? payload;
        try
        {
            payload = JsonSerializer.Deserialize<NetlifyLicenseResponse>(rawBody, JsonOptions);
        }
        catch (JsonException)
        {
            return current with { FailureReason = "Resposta do servidor de licença em formato inválido." };
        }

        if (payload is null)
        {
            return current with { FailureReason = "Resposta vazia do servidor de licença." };
        }

        // Rejections here carry the specific reason from TryValidate and record the attempt time.
        if (!TryValidate(payload, installationIdText, now, out var error, out var issuedAt, out var validUntil))
        {
            return current with { FailureReason = error, LastValidatedAtUtc = now };
        }

        // TryValidate admits only ACTIVE and BLOCKED, so every other status reaching this line is
        // BLOCKED and maps to Suspended with the server's reason.
        var status = payload.Status == "ACTIVE" ? LicenseStatus.Active : LicenseStatus.Suspended;
        return current with
        {
            Status = status,
            SuspensionReason = status == LicenseStatus.Suspended ? payload.Reason : null,
            FailureReason = null,
            LastValidatedAtUtc = now,
            NextValidationAtUtc = now.AddHours(_config.ValidationIntervalHours),
            ValidUntilUtc = validUntil,
            OfflineGraceUntilUtc = validUntil, // Offline grace window expires when the signed validity expires.
            SignedLicenseToken = JsonSerializer.Serialize(payload, JsonOptions),
            UpdatedAtUtc = now
        };
    }

    private bool TryValidate(
        NetlifyLicenseResponse response,
        string expectedInstallationId,
        DateTimeOffset now,
        out string? error,
        out DateTimeOffset issuedAtUtc,
        out DateTimeOffset expiresAtUtc)
    {
        // Defaults keep the out parameters assigned on every early return.
        issuedAtUtc = default;
        expiresAtUtc = default;

        if (response.Status != "ACTIVE" && response.Status != "BLOCKED")
        {
            error = $"Status de licença desconhecido: '{response.Status}'.";
            return false;
        }

        if (!string.Equals(response.InstallationId, expectedInstallationId, StringComparison.OrdinalIgnoreCase))
        {
            error = "Resposta de licença pertence a outra instalação.";
            return false;
        }

        // Key id and algorithm must match the configuration exactly, including case.
        if (!string.Equals(response.KeyId, _config.KeyId, StringComparison.Ordinal))
        {
            error = "KeyId de assinatura desconhecido.";
            return false;
        }

        if (!string.Equals(response.SignatureAlgorithm, _config.SignatureAlgorithm, StringComparison.Ordinal))
        {
            error = "Algoritmo de assinatura não suportado.";
            return false;
        }

        if (!TryParseIso(response.IssuedAtUtc, out issuedAtUtc) || !TryParseIso(response.ExpiresAtUtc, out expiresAtUtc))
        {
            error = "Timestamps da resposta de licença em formato inválido.";
            return false;
        }

        if (expiresAtUtc <= issuedAtUtc)
        {
            error = "Período de validade da licença inválido.";
            return false;
        }

        // Issue times may run ahead of the local clock by up to MaximumClockSkewMinutes. With 5
        // minutes and now at 12:00, 12:04 passes and 12:06 fails. Expiry gets no tolerance.
        var tolerance = TimeSpan.FromMinutes(_config.MaximumClockSkewMinutes);
        if (issuedAtUtc > now.Add(tolerance))
        {
            error = "Licença emitida no futuro, fora da tolerância de relógio.";
            return false;
        }

        if (expiresAtUtc <= now)
        {
            error = "Licença expirada.";
            return false;
        }

        byte[] signatureBytes;
        try
        {
            // The signature arrives base64url-encoded and is converted to standard base64 before
            // decoding.
            signatureBytes = Convert.FromBase64String(Base64UrlToBase64(response.Signature));
        }
        catch (FormatException)
        {
            error = "Assinatura mal formada.";
            return false;
        }

        // The signature is checked over the bytes Canonicalize builds from the parsed fields, not
        // over the raw response body.
        var canonicalPayload = NetlifyLicenseSignaturePayload.Canonicalize(response);
        if (!_verifier.Verify(canonicalPayload, signatureBytes, _config.PublicKeyPem))
        {
            error = "Assinatura da licença inválida.";
            return false;
        }

        error = null;
        return true;
    }

    private static bool TryParseIso(string value, out DateTimeOffset result)
    {
        // AssumeUniversal reads a time without an offset as UTC, and AdjustToUniversal normalizes
        // the result to offset zero.
        return DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out result);
    }

    private static string Base64UrlToBase64(string base64Url)
    {
        // Swaps the URL-safe characters back and pads to a multiple of four. For example, an
        // 86-character value has remainder 2, gets two '=' and becomes 88 characters.
        var converted = base64Url.Replace('-', '+').Replace('_', '/');
        var padding = converted.Length % 4;
        return padding == 0 ? converted : converted.PadRight(converted.Length + (4 - padding), '=');
    }
}
