/*
 * Checks license tokens in two layers. TryValidateStructure tests required IDs, a positive version
 * and consistent date ranges on an already parsed payload. TryValidateSigned parses the raw JSON
 * and reruns those checks. It then ties the token to the expected installation and device and
 * checks expiry and issue time against the current clock. Last, it verifies an RSA signature over
 * the exact received JSON bytes, using a Base64 SubjectPublicKeyInfo key. Each failure returns
 * false with a message in error, and the first failing check decides which message.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;

namespace BelriNix.Infrastructure.Identity;

/// <summary>
/// Valida a estrutura do token e, quando fornecida uma chave pública do backend,
/// a assinatura do payload. A chave pública deve vir da configuração local;
/// nenhum material de assinatura privado existe no cliente.
/// </summary>
public sealed class StructuralLicenseTokenValidator : ILicenseTokenValidator
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Lets the issue time run up to five minutes ahead of the local clock to absorb clock skew.
    /// </summary>
    private static readonly TimeSpan FutureIssuanceTolerance = TimeSpan.FromMinutes(5);

    public bool TryValidateStructure(SignedLicenseTokenPayload payload, out string? error)
    {
        if (payload.LicenseId == Guid.Empty) { error = "LicenseId ausente."; return false; }
        if (payload.InstallationId == Guid.Empty) { error = "InstallationId ausente."; return false; }
        if (payload.DeviceId == Guid.Empty) { error = "DeviceId ausente."; return false; }
        if (payload.TokenVersion <= 0) { error = "Versão do token inválida."; return false; }
        if (payload.ExpiresAtUtc <= payload.IssuedAtUtc) { error = "Data de expiração anterior à emissão."; return false; }
        // The range is compared only when both bounds are present; an open-ended range passes.
        if (payload.ValidFromUtc is not null && payload.ValidUntilUtc is not null && payload.ValidFromUtc > payload.ValidUntilUtc)
        {
            error = "Período de validade inválido.";
            return false;
        }

        error = null;
        return true;
    }

    public bool TryValidateSigned(
        string payloadJson,
        string signatureBase64,
        string backendPublicKeyBase64,
        Guid expectedInstallationId,
        Guid expectedDeviceId,
        out SignedLicenseTokenPayload? payload,
        out string? error)
    {
        payload = null;
        // If parsing throws, payload stays null; after a successful parse it is returned even when
        // a later check fails.
        try { payload = JsonSerializer.Deserialize<SignedLicenseTokenPayload>(payloadJson, JsonOptions); }
        catch (JsonException) { error = "Token com formato inválido."; return false; }
        if (payload is null) { error = "Token vazio."; return false; }

        if (!TryValidateStructure(payload, out error)) return false;

        if (payload.InstallationId != expectedInstallationId) { error = "Token emitido para outra instalação."; return false; }
        if (payload.DeviceId != expectedDeviceId) { error = "Token emitido para outro dispositivo."; return false; }

        var now = DateTimeOffset.UtcNow;
        // A token whose expiry equals the current instant already counts as expired.
        if (payload.ExpiresAtUtc <= now) { error = "Token expirado."; return false; }
        // Example: at 12:00 UTC, an issue time of 12:04 passes and one of 12:06 fails.
        if (payload.IssuedAtUtc > now.Add(FutureIssuanceTolerance)) { error = "Token emitido no futuro, fora da tolerância de relógio."; return false; }

        using var rsa = RSA.Create();
        try { rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(backendPublicKeyBase64), out _); }
        catch (Exception) { error = "Chave pública do backend inválida."; return false; }

        byte[] signature;
        // A verificação deve usar os bytes JSON recebidos. Reserializar altera
        // whitespace/ordem de campos em contratos futuros e invalida a assinatura.
        try { signature = Convert.FromBase64String(signatureBase64); }
        catch (FormatException) { error = "Assinatura mal formada."; return false; }

        // Uses SHA-256 with PKCS#1 v1.5 padding, so the signing side must use the same pair.
        if (!rsa.VerifyData(
            Encoding.UTF8.GetBytes(payloadJson),
            signature,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1))
        {
            error = "Assinatura inválida.";
            return false;
        }

        error = null;
        return true;
    }
}
