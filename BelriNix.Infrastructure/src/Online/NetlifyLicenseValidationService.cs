/*
 * Three independent services. The first checks a license against a configured online endpoint: it
 * sends a GET request authorized by the device token and reads a response capped at 8 KiB. It then
 * hands the parsed reply to a signed-state validator and maps it onto a new LicenseState. Each
 * handled failure goes through ApplyValidationFailure, which re-checks the cached signed state and
 * downgrades an Active license whose grace period has ended. The second posts an activation code
 * and stores the returned message token. The third runs a cancellable polling loop that displays
 * approved messages and marks them as shown.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;

namespace BelriNix.Infrastructure.Online;

public sealed class NetlifyLicenseValidationService : ILicenseValidationService
{
    private readonly HttpClient _httpClient;
    private readonly OnlineLicenseConfig _config;
    private readonly Func<string> _deviceToken;
    private readonly IDeviceRequestProof? _deviceProof;
    private readonly TimeProvider _timeProvider;
    private readonly NetlifySignedLicenseStateValidator _signedStateValidator;
    /// <summary>
    /// 8 * 1024 = 8192 bytes. The limit is checked twice: first against Content-Length, which can
    /// be absent, and then against the bytes actually read.
    /// </summary>
    private const long MaxResponseBytes = 8 * 1024;

    public NetlifyLicenseValidationService(HttpClient httpClient, OnlineLicenseConfig config, IEd25519PublicKeyVerifier verifier, Func<string> deviceToken, TimeProvider? timeProvider = null, IDeviceRequestProof? deviceProof = null)
    {
        _httpClient = httpClient;
        _config = config;
        _deviceToken = deviceToken;
        _deviceProof = deviceProof;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // The validator gets the same config and token delegate, so its checks read the same
        // device token source as the request.
        _signedStateValidator = new NetlifySignedLicenseStateValidator(_config, verifier, _deviceToken);
    }

    public bool IsEnabled => _config.Enabled;

    public async Task<LicenseState> ValidateAsync(LicenseState current, CancellationToken cancellationToken = default)
    {
        // A missing configuration returns the state untouched except for FailureReason. It skips
        // the cached-state re-check and leaves every timestamp as it was.
        if (!_config.Enabled || string.IsNullOrWhiteSpace(_config.Endpoint) || string.IsNullOrWhiteSpace(_config.PublicKeyPem))
        {
            return current with { FailureReason = "Licença oficial não configurada." };
        }
        // The clock is read once, so every expiry comparison and every timestamp written below
        // uses the same instant.
        var now = _timeProvider.GetUtcNow();
        var deviceToken = _deviceToken();
        if (string.IsNullOrWhiteSpace(deviceToken))
        {
            return ApplyValidationFailure(current, now, "Token privado do dispositivo ausente; ative esta unidade pelo painel.");
        }
        // Guid.ToString gives lowercase hex with hyphens, which is uppercased here, e.g.
        // "3F2504E0-4F89-11D3-9A0C-0305E82C3301". The Endpoint is joined with "?", so it must not
        // carry its own query string.
        var installationId = current.InstallationId.ToString().ToUpperInvariant();
        var url = _config.Endpoint + "?installationId=" + Uri.EscapeDataString(installationId);
        HttpResponseMessage response;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
            if (_deviceProof is not null)
            {
                // The proof service receives the request after the bearer header is set, along
                // with the installation id and token, before anything is sent.
                await _deviceProof.ApplyAsync(request, current.InstallationId, deviceToken, cancellationToken).ConfigureAwait(false);
            }
            response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return ApplyValidationFailure(current, now, "Não foi possível confirmar a licença pela internet (" + exception.GetType().Name + ").");
        }
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                return ApplyValidationFailure(current, now, $"Servidor de licença recusou a consulta ({(int)response.StatusCode}).");
            }
            // The pattern is false when ContentLength is null, so a response without the header
            // falls through to the length check on the bytes actually read.
            if (response.Content.Headers.ContentLength is > MaxResponseBytes)
            {
                return ApplyValidationFailure(current, now, "Resposta do servidor de licença excede o tamanho máximo aceito.");
            }

            var content = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            if (content.Length > MaxResponseBytes)
            {
                return ApplyValidationFailure(current, now, "Resposta do servidor de licença excede o tamanho máximo aceito.");
            }

            NetlifyLicenseResponse? parsed;
            try
            {
                // Web defaults match property names case-insensitively against camelCase JSON.
                parsed = JsonSerializer.Deserialize<NetlifyLicenseResponse>(content, JsonOptions);
            }
            catch (JsonException)
            {
                return ApplyValidationFailure(current, now, "Resposta do servidor de licença em formato inválido.");
            }

            // Deserialize returns null when the body is the JSON literal null.
            if (parsed is null)
            {
                return ApplyValidationFailure(current, now, "Resposta vazia do servidor de licença.");
            }
            // Signature, installation and expiry checks live in the validator. Its failure text is
            // used when present, otherwise a generic one.
            if (!_signedStateValidator.TryValidateResponse(parsed, current.InstallationId, now, out var signed, out var failure))
            {
                return ApplyValidationFailure(current, now, failure ?? "Resposta de licença inválida.");
            }
            // Only the exact, case-sensitive string "ACTIVE" maps to Active. Any other value,
            // including null, becomes Suspended.
            var status = parsed.Status == "ACTIVE" ? LicenseStatus.Active : LicenseStatus.Suspended;
            // LastValidatedAtUtc and SignedIssuedAtUtc take the signed issue time rather than the
            // local clock. Both ValidUntilUtc and OfflineGraceUntilUtc take the signed expiry. The
            // next check is now plus ValidationIntervalHours, e.g. 10:00 with 24 gives 10:00 the
            // next day. The token stored is the parsed response re-serialized, not the raw bytes.
            return current with
            {
                Status = status,
                SuspensionReason = status == LicenseStatus.Suspended ? parsed.Reason : null,
                FailureReason = null,
                LastValidatedAtUtc = signed.IssuedAtUtc,
                NextValidationAtUtc = now.AddHours(_config.ValidationIntervalHours),
                ValidUntilUtc = signed.ExpiresAtUtc,
                OfflineGraceUntilUtc = signed.ExpiresAtUtc,
                SignedLicenseToken = JsonSerializer.Serialize(parsed, JsonOptions),
                UpdatedAtUtc = now,
                IsSignatureVerified = true,
                SignatureVerifiedAtUtc = now,
                SignedIssuedAtUtc = signed.IssuedAtUtc,
            };
        }
    }

    /// <summary>
    /// One shared options instance, so serializer metadata is built once and reused by every call.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Starts from the cached state as re-checked by the validator. The grace end is
    /// OfflineGraceUntilUtc if set, else ValidUntilUtc. An Active state with no end, or an end at
    /// or before now, becomes Expired: grace until 09:00 checked at 10:00 gives Expired. Other
    /// statuses stay as they are. If the state was Active and the re-check yields SignatureFailed,
    /// the validator's reason is kept instead of the network reason. LastValidatedAtUtc is set to
    /// now even on failure.
    /// </summary>
    private LicenseState ApplyValidationFailure(LicenseState current, DateTimeOffset now, string reason)
    {
        var cached = _signedStateValidator.ValidateCachedState(current, now);
        var validUntil = cached.OfflineGraceUntilUtc ?? cached.ValidUntilUtc;
        var status = cached.Status;
        if (status == LicenseStatus.Active && (validUntil is null || validUntil <= now))
        {
            status = LicenseStatus.Expired;
        }
        var preserveSignatureFailure = current.Status == LicenseStatus.Active && cached.Status == LicenseStatus.SignatureFailed;
        return cached with
        {
            Status = status,
            FailureReason = preserveSignatureFailure ? cached.FailureReason : reason,
            LastValidatedAtUtc = now,
            UpdatedAtUtc = now,
        };
    }
}

/// <summary>
/// Marked Windows-only, so platform analyzers flag callers on other systems.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class NetlifyMessageActivationService : IDeviceRegistrationService
{
    private readonly HttpClient _http;
    private readonly SupportCredentialStore _credentials;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public NetlifyMessageActivationService(HttpClient http, SupportCredentialStore credentials)
    {
        _http = http;
        _credentials = credentials;
    }

    public bool IsEnabled => true;

    /// <summary>
    /// Returns false without any network call for an empty GUID or a blank code. The code is
    /// trimmed and uppercased, so " ab12-cd " is sent as "AB12-CD". The result is true only when
    /// the status is successful and a non-blank messageToken comes back and is saved. The listed
    /// exceptions become false, and any others propagate.
    /// </summary>
    public async Task<bool> RegisterAsync(InstallationIdentity identity, string? activationCode = null, CancellationToken cancellationToken = default)
    {
        if (identity.InstallationId == Guid.Empty || string.IsNullOrWhiteSpace(activationCode))
        {
            return false;
        }

        try
        {
            using var response = await _http.PostAsJsonAsync("https://activation.example/.netlify/functions/activate-messages", new
            {
                installationId = identity.InstallationId,
                activationCode = activationCode.Trim().ToUpperInvariant(),
            }, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }
            var parsed = await response.Content.ReadFromJsonAsync<ActivationResponse>(Json, cancellationToken);
            if (string.IsNullOrWhiteSpace(parsed?.MessageToken))
            {
                return false;
            }
            _credentials.Save(parsed.MessageToken);
            return true;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or IOException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// With web defaults, MessageToken binds from the JSON property "messageToken".
    /// </summary>
    private sealed record ActivationResponse(string MessageToken);
}

public sealed class NetlifyMessageDisplayCoordinator : IAsyncDisposable
{
    private readonly INetlifyMessageService _messages;
    private readonly Func<PublicMessageRecord, CancellationToken, Task> _displayAsync;
    private readonly TimeSpan _pollingInterval;
    private readonly Func<CancellationToken, Task>? _refreshPendingAsync;
    private readonly Func<bool>? _canDisplay;
    /// <summary>
    /// Cancellation source and loop task for the current run. Start replaces both, and Stop clears
    /// only the source.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public NetlifyMessageDisplayCoordinator(
        INetlifyMessageService messages,
        Func<PublicMessageRecord, CancellationToken, Task> displayAsync,
        TimeSpan pollingInterval,
        Func<CancellationToken, Task>? refreshPendingAsync = null,
        Func<bool>? canDisplay = null)
    {
        _messages = messages;
        _displayAsync = displayAsync;
        _pollingInterval = pollingInterval;
        _refreshPendingAsync = refreshPendingAsync;
        _canDisplay = canDisplay;
    }

    public bool IsRunning => _loop is { IsCompleted: false };

    /// <summary>
    /// Does nothing while a loop is running and a source exists. Otherwise it creates a fresh
    /// source and loop, and the loop runs on the calling thread until its first await.
    /// </summary>
    public void Start()
    {
        if (IsRunning && _cts is not null)
        {
            return;
        }
        _cts = new CancellationTokenSource();
        _loop = RunAsync(_cts.Token);
    }

    /// <summary>
    /// Cancels the loop without waiting for it. DisposeAsync is the call that waits for the loop to
    /// finish.
    /// </summary>
    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>
    /// Each round runs only when authorized and display is allowed. It fetches approved messages,
    /// shows them in order and marks each one displayed only after its display completes, then runs
    /// the optional refresh. An exception partway through skips the remaining messages of that
    /// round. Unauthorized rounds only wait.
    /// </summary>
    private async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                if (_messages.IsAuthorized)
                {
                    if (_canDisplay is not null && !_canDisplay())
                    {
                        // A vetoed round waits once here and skips the delay at the bottom.
                        // Cancellation during this wait is caught below and ends the loop.
                        await Task.Delay(_pollingInterval, token).ConfigureAwait(false);
                        continue;
                    }
                    var messages = await _messages.GetApprovedAsync(token).ConfigureAwait(false);
                    foreach (var message in messages)
                    {
                        await _displayAsync(message, token).ConfigureAwait(false);
                        await _messages.MarkDisplayedAsync(message.Id, token).ConfigureAwait(false);
                    }
                    if (_refreshPendingAsync is not null)
                    {
                        await _refreshPendingAsync(token).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception exception)
            {
                // Only the exception type name is traced, and the loop carries on after the normal
                // delay.
                System.Diagnostics.Trace.TraceWarning("NETLIFY_MESSAGE_DISPLAY_FAILED: {0}", exception.GetType().Name);
            }

            try
            {
                await Task.Delay(_pollingInterval, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Stops the loop, then awaits it so the in-flight display or fetch has finished before
    /// disposal returns.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Stop();
        if (_loop is not null)
        {
            try
            {
                await _loop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
