using System.Security.Cryptography;
using System.Text;

namespace BelriNix.Infrastructure.Online;

/// <summary>
/// Device proof held in a persisted Windows CNG key (ECDSA P-256) that never leaves the key store.
/// Each request is signed over its method, path, installation, time, a nonce, the body hash and the
/// credential hash, and carries the public key, so the panel can bind the device to its credential.
/// </summary>
public sealed class CngDeviceRequestProof : IDeviceRequestProof, IDisposable
{
    public const string KeyName = "NORROVIO-PLAYER.device-proof-v1";
    private readonly object _sync = new();
    private ECDsaCng? _key;
    private bool _disposed;

    public async Task ApplyAsync(HttpRequestMessage request, Guid installationId, string credential, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(credential);
        var body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var canonical = string.Join('\n',
            "device-proof-v1",
            request.Method.Method,
            request.RequestUri?.PathAndQuery ?? "",
            installationId.ToString("D"),
            timestamp,
            nonce,
            Convert.ToHexString(SHA256.HashData(body)),
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(credential))));
        byte[] signature;
        string publicKey;
        lock (_sync)
        {
            var key = GetKey();
            signature = key.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256);
            publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        }

        request.Headers.Remove("X-Device-Proof");
        request.Headers.Add("X-Device-Proof", "v1");
        request.Headers.Add("X-Device-Key", publicKey);
        request.Headers.Add("X-Device-Timestamp", timestamp);
        request.Headers.Add("X-Device-Nonce", nonce);
        request.Headers.Add("X-Device-Signature", Convert.ToBase64String(signature));
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _disposed = true;
            _key?.Dispose();
            _key = null;
        }
    }

    // Opens the device key on first use, creating it once; the private key is not exportable.
    private ECDsaCng GetKey()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_key is not null) return _key;
        var cngKey = CngKey.Exists(KeyName)
            ? CngKey.Open(KeyName)
            : CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, new CngKeyCreationParameters { ExportPolicy = CngExportPolicies.None });
        _key = new ECDsaCng(cngKey);
        return _key;
    }
}
