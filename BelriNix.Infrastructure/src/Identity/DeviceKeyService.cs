/*
 * Keeps one RSA-2048 key pair per configuration root in a JSON file. The public key is stored as
 * Base64 SubjectPublicKeyInfo, and the private key as PKCS#8 bytes protected with Windows DPAPI
 * for the current user. GetOrCreateAsync caches this material and creates it under a one-slot
 * semaphore when no readable file exists. SignAsync and DecryptAsync both go through
 * GetOrCreateAsync, so the first signature or decryption can generate the key. Each of them
 * unprotects the private key, imports it into a short-lived RSA object and clears the plaintext
 * buffer afterwards.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;

namespace BelriNix.Infrastructure.Identity;

/// <summary>
/// Mantém o par RSA do dispositivo no perfil Windows atual (DPAPI).
/// Geração e leitura são serializadas com SemaphoreSlim.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DeviceKeyService : IDeviceKeyService
{
    private const string Algorithm = "RSA-2048";
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _filePath;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DeviceKeyMaterial? _cached;

    public DeviceKeyService(string? configurationRoot = null)
    {
        var root = configurationRoot ?? ProductDataPaths.ConfigurationRoot;
        Directory.CreateDirectory(root);
        _filePath = Path.Combine(root, "device-key.json");
    }

    public async Task<DeviceKeyMaterial> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        // Same double-checked pattern as elsewhere: an unlocked fast path, then a recheck after
        // the gate is acquired.
        if (_cached is not null) return _cached;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_cached is not null) return _cached;
            var existing = TryRead();
            if (existing is not null) { _cached = existing; return existing; }

            using var rsa = RSA.Create(2048);
            var publicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
            var privateKey = rsa.ExportPkcs8PrivateKey();
            // With CurrentUser scope only the same Windows user profile can unprotect these bytes;
            // the file copied to another user or machine fails at Unprotect.
            var protectedKey = ProtectedData.Protect(privateKey, null, DataProtectionScope.CurrentUser);
            // The plaintext PKCS#8 bytes are zeroed as soon as the protected copy exists.
            Array.Clear(privateKey);
            var material = new DeviceKeyMaterial(publicKey, protectedKey, Algorithm, 1, DateTimeOffset.UtcNow);
            await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(material, SerializerOptions), cancellationToken);
            _cached = material;
            return material;
        }
        finally
        {
            _gate.Release();
        }
    }

    public string ExportPublicKey(DeviceKeyMaterial material) => material.PublicKey;

    public async Task<byte[]> SignAsync(byte[] data, CancellationToken cancellationToken = default)
    {
        var material = await GetOrCreateAsync(cancellationToken);
        var privateKey = ProtectedData.Unprotect(material.ProtectedPrivateKey, null, DataProtectionScope.CurrentUser);
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(privateKey, out _);
            // Produces a PKCS#1 v1.5 signature over the SHA-256 hash of data.
            return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        finally
        {
            Array.Clear(privateKey);
        }
    }

    public async Task<byte[]> DecryptAsync(byte[] data, CancellationToken cancellationToken = default)
    {
        var material = await GetOrCreateAsync(cancellationToken);
        var privateKey = ProtectedData.Unprotect(material.ProtectedPrivateKey, null, DataProtectionScope.CurrentUser);
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(privateKey, out _);
            // Expects OAEP padding with SHA-256; data encrypted with other padding fails with a
            // CryptographicException.
            return rsa.Decrypt(data, RSAEncryptionPadding.OaepSHA256);
        }
        finally
        {
            Array.Clear(privateKey);
        }
    }

    private DeviceKeyMaterial? TryRead()
    {
        try
        {
            return File.Exists(_filePath)
                ? JsonSerializer.Deserialize<DeviceKeyMaterial>(File.ReadAllText(_filePath), SerializerOptions)
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // A malformed or unreadable file is treated as absent, so GetOrCreateAsync then
            // generates a new key pair and writes it to the same path.
            return null;
        }
    }
}
