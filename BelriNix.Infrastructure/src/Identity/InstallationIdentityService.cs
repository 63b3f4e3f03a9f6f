/*
 * Loads or creates a persistent installation identity made of two random GUIDs, the machine name
 * and two timestamps, and caches it for the life of the instance. GetOrCreateAsync lets one caller
 * in at a time within the process through a semaphore, and one process at a time through an
 * exclusively opened lock file. It reads the main JSON file, falls back to the backup, and
 * generates a new identity only when neither yields valid data. Whatever is loaded or generated is
 * written to both files before it is cached.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;

namespace BelriNix.Infrastructure.Identity;

public sealed class InstallationIdentityService : IInstallationIdentityService
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _filePath;
    private readonly string _backupPath;
    private readonly string _processLockPath;
    /// <summary>
    /// Admits one caller at a time inside this process; the lock file covers other processes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private InstallationIdentity? _cached;

    public InstallationIdentityService(string? configurationRoot = null)
    {
        var root = configurationRoot ?? ProductDataPaths.ConfigurationRoot;
        Directory.CreateDirectory(root);
        _filePath = Path.Combine(root, "installation.json");
        _backupPath = Path.Combine(root, "installation.json.bak");
        _processLockPath = Path.Combine(root, ".installation-identity.lock");
    }

    public async Task<InstallationIdentity> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        // Fast path that skips the semaphore; _cached is set only once per instance, after both
        // files have been written.
        if (_cached is not null)
        {
            return _cached;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Checked again under the gate because another caller may have filled the cache while
            // this one waited.
            if (_cached is not null)
            {
                return _cached;
            }

            await using var disposeCrossProcessGate = await AcquireProcessGateAsync(cancellationToken);
            // The backup is read only when the main file is missing, unreadable, or has an empty
            // installation or device ID.
            var loaded = TryRead(_filePath) ?? TryRead(_backupPath);
            if (loaded is null)
            {
                var now = DateTimeOffset.UtcNow;
                loaded = new InstallationIdentity(Guid.NewGuid(), Guid.NewGuid(), SafeDeviceName(), now, now);
            }
            // Writing an identity that was loaded successfully still restores whichever of the two
            // files was missing or damaged.
            Write(loaded);
            _cached = loaded;
            return loaded;
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Write(InstallationIdentity identity)
    {
        var serialized = JsonSerializer.Serialize(identity, SerializerOptions);
        // The backup is written first, so if writing the main file fails, a complete copy already
        // exists for TryRead to fall back on.
        DurableFile.WriteAllTextAtomic(_backupPath, serialized);
        DurableFile.WriteAllTextAtomic(_filePath, serialized);
    }

    private async Task<FileStream> AcquireProcessGateAsync(CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow.AddMinutes(1);
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None makes any second opener fail with IOException, which is retried
                // every 100 ms until one minute has passed.
                return new FileStream(
                    _processLockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    1,
                    FileOptions.Asynchronous | FileOptions.WriteThrough);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(100, cancellationToken);
            }
        } while (DateTime.UtcNow < deadline);

        throw new TimeoutException("Installation identity gate timed out.");
    }
    private static InstallationIdentity? TryRead(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var loaded = JsonSerializer.Deserialize<InstallationIdentity>(File.ReadAllText(path), SerializerOptions);
            return loaded is not null && loaded.InstallationId != Guid.Empty && loaded.DeviceId != Guid.Empty ? loaded : null;
        }
        catch (Exception exception) when (
            exception is JsonException
            or IOException
            or UnauthorizedAccessException)
        {
            Trace.TraceWarning(
                "INSTALLATION_IDENTITY_READ_FAILED: {0} ({1})",
                path,
                exception.GetType().Name);
            return null;
        }
    }
    private static string SafeDeviceName() { try { return Environment.MachineName; } catch { return "dispositivo"; } }
}
