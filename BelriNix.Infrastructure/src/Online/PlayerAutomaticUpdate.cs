/*
 * Stages a downloaded Player installer and its support envelope on disk under the updates folder,
 * then tracks the update through installation. StageAsync streams the download into a uniquely
 * named temporary file while counting bytes and hashing, checks size, SHA-256 and trust, and moves
 * the file to InstallerPath before writing the envelope. Later, LoadPending revalidates the stored
 * envelope, VerifyInstaller re-hashes the staged file, MarkInstalling records the target version,
 * and CompleteIfInstalled clears all three files once a launch reports that version or newer.
 * CleanupInstallerWithoutEnvelope removes an installer left with neither companion file.
 */
using System.Security.Cryptography;
using BelriNix.Infrastructure.Updates;
using System.Text.Json;

namespace BelriNix.Infrastructure.Online;

/// <summary>Persistent, transport-independent staging for a pending Player update.</summary>
public static class PlayerAutomaticUpdate
{
    public const string PendingEnvelopeFileName = "pending-update-envelope.json";
    public const string InstallerFileName = "pending-player-installer.exe";
    public const string InstallingVersionFileName = "installing-player-version.txt";

    public static string Root
        => Path.Combine(ProductDataPaths.ConfigurationRoot, "updates");

    public static string PendingEnvelopePath
        => Path.Combine(Root, PendingEnvelopeFileName);

    public static string InstallerPath
        => Path.Combine(Root, InstallerFileName);

    public static string InstallingVersionPath
        => Path.Combine(Root, InstallingVersionFileName);

    public static async Task StageAsync(
        HttpClient http,
        SupportEnvelope envelope,
        PlayerUpdateManifest update,
        string trustedExecutable,
        TemporaryUnsignedReleasePolicy? temporaryUnsignedPolicy,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(http);

        // Root must exist before the FileStream below opens the temporary file with CreateNew.
        Directory.CreateDirectory(Root);
        // A fresh GUID name keeps separate downloads apart; CreateNew would throw on a clash
        // rather than append to an old file.
        var staging = Path.Combine(Root, $"download-{Guid.NewGuid():N}.tmp");
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body is streamed through the
            // loop instead of buffered in memory.
            using (var response = await http.GetAsync(
                update.Url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // A declared Content-Length that differs from the manifest fails before any body
                // bytes are read; an absent length is left to the counting loop.
                if (response.Content.Headers.ContentLength is { } length && length != update.Size)
                {
                    throw new InvalidDataException("Player update size mismatch.");
                }

                await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                await using (var destination = new FileStream(
                    staging,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 1_048_576,
                    FileOptions.Asynchronous | FileOptions.SequentialScan | FileOptions.WriteThrough))
                using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    var buffer = new byte[1_048_576];
                    long received = 0;
                    while (true)
                    {
                        var count = await source.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
                        if (count == 0)
                        {
                            break;
                        }
                        received += count;
                        // Stops as soon as the body runs past the manifest size, so an oversized
                        // response is never fully written to disk.
                        if (received > update.Size)
                        {
                            throw new InvalidDataException("Player update exceeded declared size.");
                        }
                        hash.AppendData(buffer, 0, count);
                        await destination.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
                    }
                    await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
                    // The loop only catches overlong bodies; this catches short ones, then
                    // compares the SHA-256 in constant time. A manifest hash that is not valid hex
                    // makes Convert.FromHexString throw FormatException.
                    if (received != update.Size || !CryptographicOperations.FixedTimeEquals(
                        hash.GetHashAndReset(),
                        Convert.FromHexString(update.Sha256)))
                    {
                        throw new InvalidDataException("Player update integrity mismatch.");
                    }
                }
            }

            // Trust is checked on the temporary file so an unaccepted installer never reaches
            // InstallerPath.
            ValidateInstallerTrust(
                staging,
                update.TrustMode,
                trustedExecutable,
                temporaryUnsignedPolicy,
                now);
            // The installer is moved into place before the envelope is written; if the envelope
            // write then fails, the installer is left alone on disk for
            // CleanupInstallerWithoutEnvelope.
            File.Move(staging, InstallerPath, overwrite: true);
            WriteAtomically(
                PendingEnvelopePath,
                JsonSerializer.Serialize(envelope, SupportProtocol.Json));
        }
        finally
        {
            try
            {
                // After a successful Move the staging path no longer exists, so this only deletes
                // files from failed attempts.
                if (File.Exists(staging))
                {
                    File.Delete(staging);
                }
            }
            catch (IOException)
            {
                // A locked temporary file is harmless and will not be acknowledged as a pending update.
            }
        }
    }

    public static (SupportEnvelope Envelope, PlayerUpdateManifest Update)? LoadPending(
        Guid installationId,
        string installedVersion,
        DateTimeOffset now)
    {
        // Both files are required; either one alone is reported as no pending update.
        if (!File.Exists(PendingEnvelopePath) || !File.Exists(InstallerPath))
        {
            return null;
        }
        var length = new FileInfo(PendingEnvelopePath).Length;
        // Caps the envelope at 65536 bytes before reading it whole; an empty or larger file throws
        // rather than returning null.
        if (length is <= 0 or > 65536)
        {
            throw new InvalidDataException("Pending update envelope is invalid.");
        }
        var envelope = JsonSerializer.Deserialize<SupportEnvelope>(File.ReadAllText(PendingEnvelopePath), SupportProtocol.Json)
            ?? throw new InvalidDataException("Pending update envelope is empty.");
        // The manifest returned comes only from SupportProtocol.ValidatePlayerUpdate, which is
        // given the installation, installed version and current time.
        var update = SupportProtocol.ValidatePlayerUpdate(envelope, installationId, installedVersion, now);
        return (envelope, update);
    }

    /// <summary>Rejects a staged file changed under the persisted manifest.</summary>
    public static void VerifyInstaller(
        PlayerUpdateManifest update,
        string trustedExecutable,
        TemporaryUnsignedReleasePolicy? temporaryUnsignedPolicy,
        DateTimeOffset now)
    {
        // FileShare.Read admits other readers but refuses writers while the size and hash are
        // checked.
        using var installer = new FileStream(InstallerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (installer.Length != update.Size)
        {
            throw new InvalidDataException("Pending Player update size mismatch.");
        }
        // The hash is turned into lowercase hex and back into bytes, then compared in constant
        // time with the manifest hash.
        var actual = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant();
        if (!CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(actual),
            Convert.FromHexString(update.Sha256)))
        {
            throw new InvalidDataException("Pending Player update integrity mismatch.");
        }
        ValidateInstallerTrust(InstallerPath, update.TrustMode, trustedExecutable, temporaryUnsignedPolicy, now);
    }

    public static void ClearPending()
    {
        // Delete failures are swallowed per file, so callers that need the outcome must check the
        // files afterwards, as CompleteIfInstalled does.
        foreach (var path in new[] { PendingEnvelopePath, InstallingVersionPath, InstallerPath })
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    public static void MarkInstalling(string version)
    {
        if (!Version.TryParse(version, out var parsed) || parsed.Build < 0 || parsed.Revision >= 0
            || !string.Equals(parsed.ToString(3), version, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Player update target version is invalid.");
        }
        Directory.CreateDirectory(Root);
        // This marker is what CompleteIfInstalled later compares the running version against.
        WriteAtomically(InstallingVersionPath, version);
    }

    /// <summary>A launch of the target version proves the elevated installer completed its verified swap.</summary>
    public static bool CompleteIfInstalled(string installedVersion)
    {
        if (!File.Exists(InstallingVersionPath))
        {
            return false;
        }
        // The marker must hold a three-part version; the installed version needs at least three
        // parts but may carry a fourth.
        if (!Version.TryParse(File.ReadAllText(InstallingVersionPath).Trim(), out var target)
            || target.Build < 0 || target.Revision >= 0
            || !Version.TryParse(installedVersion, out var current) || current.Build < 0)
        {
            throw new InvalidDataException("Player update completion marker is invalid.");
        }
        // Example: marker 1.4.0 with installed 1.3.9 returns false and keeps the pending files;
        // installed 1.4.0 or 1.5.0 clears them.
        if (current < target)
        {
            return false;
        }
        ClearPending();
        // ClearPending hides delete failures, so the files are checked again and a leftover
        // envelope or marker becomes an IOException.
        if (File.Exists(PendingEnvelopePath) || File.Exists(InstallingVersionPath))
        {
            throw new IOException("Player update completion could not be persisted.");
        }
        return true;
    }

    public static void CleanupInstallerWithoutEnvelope()
    {
        // The installer counts as orphaned only when neither the envelope nor the installing
        // marker exists.
        if (File.Exists(PendingEnvelopePath) || File.Exists(InstallingVersionPath))
        {
            return;
        }
        try
        {
            if (File.Exists(InstallerPath))
            {
                File.Delete(InstallerPath);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static void ValidateInstallerTrust(
        string installer,
        string trustMode,
        string trustedExecutable,
        TemporaryUnsignedReleasePolicy? temporaryUnsignedPolicy,
        DateTimeOffset now)
    {
        // "authenticode" requires AuthenticodeTrust.RequireSamePublisher to accept the installer
        // against trustedExecutable; the only other accepted mode is
        // "temporary-unsigned-installer-only" with a policy active at now, and any other string
        // throws.
        if (trustMode == "authenticode")
        {
            AuthenticodeTrust.RequireSamePublisher(trustedExecutable, [installer]);
        }
        else if (trustMode != "temporary-unsigned-installer-only"
                 || temporaryUnsignedPolicy is null
                 || !temporaryUnsignedPolicy.IsActive(now))
        {
            throw new InvalidDataException("Unsigned Player update policy is unavailable or expired.");
        }
    }

    private static void WriteAtomically(string path, string content)
    {
        // A GUID-named sibling file is written first and then moved over path, so path is replaced
        // by a rename rather than written in place.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, content);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            try
            {
                // Removes the temporary file left when the write or move failed; IOExceptions from
                // this delete are ignored.
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
