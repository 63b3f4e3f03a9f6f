/*
 * Loads or creates a persistent installation identity and stores it as JSON in a main file with a
 * backup copy under the configuration root. The identity holds two random GUIDs, the machine name
 * and two creation timestamps. GetOrCreateAsync first checks an in-memory cache, then reads the
 * main file and falls back to the backup. Only when both reads yield nothing does it generate a
 * new identity and write it. A one-slot semaphore lets only one caller at a time run the
 * read-or-create step, so concurrent first calls share one identity.
 */
using System.Diagnostics;
using System.Text.Json;
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;

namespace BelriNix.Infrastructure.Identity;

/// <summary>
/// Cria e lê a identidade ativa, com backup que permite recuperar falha de
/// gravação sem recriar a instalação. O acesso é serializado com SemaphoreSlim.
/// </summary>
public sealed class InstallationIdentityService : IInstallationIdentityService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, so reads accept exactly
    /// what these same options wrote.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _filePath;
    private readonly string _backupPath;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private InstallationIdentity? _cached;

    public InstallationIdentityService(string? configurationRoot = null)
    {
        var root = configurationRoot ?? ProductDataPaths.ConfigurationRoot;
        Directory.CreateDirectory(root);
        _filePath = Path.Combine(root, "installation.json");
        _backupPath = Path.Combine(root, "installation.json.bak");
    }

    public async Task<InstallationIdentity> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        // Unlocked fast path: after the first success every call returns the same cached instance.
        if (_cached is not null) return _cached;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Checked again inside the gate because another caller may have filled the cache while
            // this one waited.
            if (_cached is not null) return _cached;

            // A missing, unreadable or partial main file makes TryRead return null, which moves
            // the lookup on to the backup.
            var identity = TryRead(_filePath) ?? TryRead(_backupPath);
            if (identity is not null) { _cached = identity; return identity; }

            var now = DateTimeOffset.UtcNow;
            identity = new InstallationIdentity(
                Guid.NewGuid(),
                Guid.NewGuid(),
                SafeDeviceName(),
                now,
                now);
            await WriteAsync(identity, cancellationToken);
            _cached = identity;
            return identity;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task WriteAsync(InstallationIdentity identity, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(identity, SerializerOptions);
        // The current main file is copied over the backup before it is overwritten, so an
        // interrupted write still leaves the earlier content in the backup.
        if (File.Exists(_filePath)) File.Copy(_filePath, _backupPath, overwrite: true);
        await File.WriteAllTextAsync(_filePath, json, cancellationToken);
        // On a first install there is no backup yet, so the new JSON is written to both files.
        if (!File.Exists(_backupPath)) await File.WriteAllTextAsync(_backupPath, json, cancellationToken);
    }

    private static InstallationIdentity? TryRead(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var value = JsonSerializer.Deserialize<InstallationIdentity>(File.ReadAllText(path), SerializerOptions);
            // Dados parciais no arquivo principal caem no backup.
            return value is not null && value.InstallationId != Guid.Empty && value.DeviceId != Guid.Empty ? value : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("INSTALLATION_IDENTITY_READ_FAILED: {0} ({1})", path, ex.GetType().Name);
            return null;
        }
    }

    private static string SafeDeviceName()
    {
        // If reading the machine name throws, a fixed placeholder is used so creating the identity
        // does not fail on it.
        try { return Environment.MachineName; }
        catch { return "dispositivo"; }
    }
}
