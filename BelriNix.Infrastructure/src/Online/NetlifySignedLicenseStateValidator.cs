/*
 * Re-checks a cached license state without using the network and always returns a new state built
 * with with-expressions, never throwing for a bad token. ValidateCachedState first settles the
 * cases with no device token, with validation disabled, with a clock that went backwards, or with
 * no stored signed token. Otherwise it deserializes the stored JSON envelope and hands it to
 * TryValidateResponse, which checks status, installation, key id, algorithm, device binding,
 * timestamps and expiry before the Ed25519 signature. Every failure funnels through Reject. A
 * signature failure is then relabelled SignatureFailed.
 */
using System.Text.Json;
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;
using BelriNix.Application.Services;

namespace BelriNix.Infrastructure.Online;

/// <summary>
/// Re-verifica localmente o envelope de licença Netlify em cache (Ed25519).
/// Esse caminho NÃO usa rede.
///
/// Quando a verificação falha, devolve o estado rejeitado em vez de lançar exceção.
/// </summary>
public sealed class NetlifySignedLicenseStateValidator
{
    private readonly OnlineLicenseConfig _config;
    private readonly IEd25519PublicKeyVerifier _verifier;
    /// <summary>
    /// The device token is read on every call rather than captured once, so a token cleared after
    /// construction is seen by the next validation.
    /// </summary>
    private readonly Func<string> _deviceToken;

    public NetlifySignedLicenseStateValidator(
        OnlineLicenseConfig config,
        IEd25519PublicKeyVerifier verifier,
        Func<string> deviceToken)
    {
        _config = config;
        _verifier = verifier;
        _deviceToken = deviceToken;
    }

    public LicenseState ValidateCachedState(LicenseState state, DateTimeOffset now)
    {
        var hasSignedToken = !string.IsNullOrWhiteSpace(state.SignedLicenseToken);
        // With no device token, a state that is neither Active nor carries a signed token is
        // passed through with its signature fields cleared; anything else is rejected.
        if (string.IsNullOrWhiteSpace(_deviceToken()))
        {
            if (state.Status != LicenseStatus.Active && !hasSignedToken)
            {
                return state with
                {
                    IsSignatureVerified = false,
                    SignatureVerifiedAtUtc = null,
                    SignedIssuedAtUtc = null
                };
            }

            return Reject(state, now, "Token privado do dispositivo ausente; reative a instalação.");
        }

        // Validation switched off follows the same pass-through rule as a missing device token.
        if (!_config.Enabled)
        {
            if (state.Status != LicenseStatus.Active && !hasSignedToken)
            {
                return state with
                {
                    IsSignatureVerified = false,
                    SignatureVerifiedAtUtc = null,
                    SignedIssuedAtUtc = null
                };
            }

            return Reject(state, now, "Validação oficial de licença desativada.");
        }

        // Skew toleravel: maquina do cliente sem NTP pode desviar minutos do servidor.
        var skew = TimeSpan.FromMinutes(_config.MaximumClockSkewMinutes);

        // Detecta relógio voltando no tempo depois de já ter validado.
        if (state.Status == LicenseStatus.Active || hasSignedToken)
        {
            // Example with a 5-minute skew: last validated at 12:10 while now is 12:00 gives 12:10
            // > 12:05, so the state is rejected. A skew of zero rejects any last-validated time
            // later than now.
            if (state.LastValidatedAtUtc.HasValue && state.LastValidatedAtUtc.Value > now.Add(skew))
            {
                return Reject(state, now, "Retrocesso do relógio detectado desde a última validação da licença.");
            }
        }

        // A non-Active state with no signed token stays unverified. An Active state without one is
        // rejected, because Active must be backed by a signature.
        if (!hasSignedToken)
        {
            if (state.Status != LicenseStatus.Active)
            {
                return state with
                {
                    IsSignatureVerified = false,
                    SignatureVerifiedAtUtc = null,
                    SignedIssuedAtUtc = null
                };
            }

            return Reject(state, now, "Estado ACTIVE sem token de licença assinado.");
        }

        NetlifyLicenseResponse? response;
        try
        {
            // The stored token is the JSON of a license response, read with web defaults
            // (camelCase, case-insensitive property names).
            response = JsonSerializer.Deserialize<NetlifyLicenseResponse>(state.SignedLicenseToken!, JsonOptions);
        }
        catch (JsonException)
        {
            return Reject(state, now, "Token de licença armazenado em formato inválido.");
        }

        // The JSON literal null deserializes to null without throwing, so it needs its own branch.
        if (response is null)
        {
            return Reject(state, now, "Token de licença armazenado está vazio.");
        }

        if (!TryValidateResponse(response, state.InstallationId, now, out var validated, out var error))
        {
            // A stored token whose signature does not verify is a signature failure, which
            // ApplyValidationFailure keeps visible behind a later network reason.
            var rejected = Reject(state, now, error ?? "Token de licença armazenado é inválido.");
            // Only these two exact messages from TryValidateResponse become SignatureFailed, so
            // the strings must stay identical in both places; every other error stays Rejected.
            return error is "Assinatura da licença inválida." or "Assinatura mal formada."
                ? rejected with { Status = LicenseStatus.SignatureFailed }
                : rejected;
        }

        // TryValidateResponse already limited the status to ACTIVE or BLOCKED, so anything other
        // than ACTIVE here is BLOCKED.
        var status = response.Status == "ACTIVE"
            ? LicenseStatus.Active
            : LicenseStatus.Blocked;

        // The signed expiry feeds both ValidUntilUtc and the offline grace. LastValidatedAtUtc
        // keeps the later of the stored value and the issue time: stored 10:00 and issued 09:00
        // keeps 10:00. FailureReason and NextValidationAtUtc are left as they were.
        return state with
        {
            Status = status,
            ValidUntilUtc = validated.ExpiresAtUtc,
            OfflineGraceUntilUtc = validated.ExpiresAtUtc,
            LastValidatedAtUtc = state.LastValidatedAtUtc is { } last && last > validated.IssuedAtUtc
                ? last
                : validated.IssuedAtUtc,
            SuspensionReason = status == LicenseStatus.Blocked ? response.Reason : null,
            FailureReason = state.FailureReason,
            IsSignatureVerified = true,
            SignatureVerifiedAtUtc = now,
            SignedIssuedAtUtc = validated.IssuedAtUtc
        };
    }

    /// <summary>
    /// Returns the first failing check's message; validated stays default on failure. The signature
    /// check runs last, after all the field checks.
    /// </summary>
    internal bool TryValidateResponse(
        NetlifyLicenseResponse response,
        Guid expectedInstallationId,
        DateTimeOffset now,
        out ValidatedNetlifyLicense validated,
        out string? error)
    {
        validated = default;

        if (response.Status is not ("ACTIVE" or "BLOCKED"))
        {
            error = $"Status de licença desconhecido: '{response.Status}'.";
            return false;
        }

        if (!string.Equals(
            response.InstallationId,
            expectedInstallationId.ToString().ToUpperInvariant(),
            StringComparison.OrdinalIgnoreCase))
        {
            error = "Resposta de licença pertence a outra instalação.";
            return false;
        }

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

        var deviceToken = _deviceToken();
        if (string.IsNullOrWhiteSpace(deviceToken))
        {
            error = "Token privado do dispositivo ausente; reative a instalação.";
            return false;
        }

        if (!LicenseDeviceBinding.Matches(deviceToken, response.DeviceBinding))
        {
            error = "Licença assinada não pertence ao token privado deste dispositivo.";
            return false;
        }

        // UpdatedAtUtc must parse but is only carried into the result, never compared.
        if (!TryParseIso(response.UpdatedAtUtc, out var updatedAtUtc)
            || !TryParseIso(response.IssuedAtUtc, out var issuedAtUtc)
            || !TryParseIso(response.ExpiresAtUtc, out var expiresAtUtc))
        {
            error = "Timestamps da resposta de licença em formato inválido.";
            return false;
        }

        // A zero-length validity period counts as invalid.
        if (expiresAtUtc <= issuedAtUtc)
        {
            error = "Período de validade da licença inválido.";
            return false;
        }

        var skew = TimeSpan.FromMinutes(_config.MaximumClockSkewMinutes);
        // Issue times in the future pass only within the skew. With 5 minutes and now at 12:00,
        // 12:04 passes and 12:06 fails. The expiry check below uses no skew.
        if (issuedAtUtc > now.Add(skew))
        {
            error = "Licença emitida no futuro, fora da tolerância de relógio.";
            return false;
        }

        // An expiry exactly equal to now counts as expired.
        if (expiresAtUtc <= now)
        {
            error = "Licença expirada.";
            return false;
        }

        byte[] signature;
        try
        {
            // The signature arrives as base64url. Bad characters or an impossible length raise
            // FormatException here.
            signature = Convert.FromBase64String(Base64UrlToBase64(response.Signature));
        }
        catch (FormatException)
        {
            error = "Assinatura mal formada.";
            return false;
        }

        // The verifier checks the signature over the canonical payload built from the response,
        // using the configured public key.
        var canonical = NetlifyLicenseSignaturePayload.Canonicalize(response);
        if (!_verifier.Verify(canonical, signature, _config.PublicKeyPem))
        {
            error = "Assinatura da licença inválida.";
            return false;
        }

        validated = new ValidatedNetlifyLicense(updatedAtUtc, issuedAtUtc, expiresAtUtc);
        error = null;
        return true;
    }

    /// <summary>
    /// Clearing SignedLicenseToken means a later call finds no envelope to re-check. Setting
    /// NextValidationAtUtc to now asks for revalidation at once.
    /// </summary>
    private static LicenseState Reject(
        LicenseState state,
        DateTimeOffset now,
        string reason)
    {
        return state with
        {
            Status = LicenseStatus.Rejected,
            ValidUntilUtc = null,
            OfflineGraceUntilUtc = null,
            NextValidationAtUtc = now,
            SignedLicenseToken = null,
            FailureReason = reason,
            UpdatedAtUtc = now,
            IsSignatureVerified = false,
            SignatureVerifiedAtUtc = null,
            SignedIssuedAtUtc = null
        };
    }

    /// <summary>
    /// Strings without an offset are taken as UTC, and all results are normalized to UTC.
    /// </summary>
    private static bool TryParseIso(string? value, out DateTimeOffset result)
    {
        return DateTimeOffset.TryParse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal
            | System.Globalization.DateTimeStyles.AssumeUniversal,
            out result);
    }

    private static string Base64UrlToBase64(string base64Url)
    {
        var base64 = base64Url.Replace('-', '+').Replace('_', '/');
        // Example: a length of 43 gives 43 % 4 = 3, so one '=' is added. A length of 44 adds none.
        // A length with remainder 1 gets three, which FromBase64String rejects.
        var pad = (4 - base64.Length % 4) % 4;
        return base64 + new string('=', pad);
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
