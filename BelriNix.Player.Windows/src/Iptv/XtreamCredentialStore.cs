/*
 * Stores Xtream connections as a JSON list on disk. Each password is replaced by its DPAPI
 * CurrentUser-encrypted bytes in Base64, so the file decrypts only under the same Windows account.
 * Saving encrypts every password, serializes the list and passes the bytes to
 * DurableFile.WriteAllBytesAtomic on a worker thread. Loading first deletes temporary sibling
 * files of the store file, then deserializes and decrypts entry by entry, dropping entries that
 * fail. ForgetAll deletes the store file together with those siblings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BelriNix.Infrastructure;

namespace BelriNix.Player.Windows.Iptv;

/// <summary>
/// Persiste conexões Xtream. A senha é o dado sensível — protegida
/// com DPAPI do Windows (CurrentUser) antes de gravar, de modo que só seja legível na
/// mesma conta Windows.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class XtreamCredentialStore
{
    private readonly string _filePath;

    public XtreamCredentialStore(string? filePath = null)
    {
        // With no path given, the file lives under ProductDataPaths.LocalRoot.
        _filePath = filePath ?? Path.Combine(ProductDataPaths.LocalRoot, "live-tv-connections.json");
    }

    /// <summary>Carrega as conexões persistidas; lista vazia se não houver arquivo ou se corrompido.</summary>
    public async Task<IReadOnlyList<XtreamConnection>> LoadAsync(CancellationToken cancellationToken = default)
    {
        // Cleanup runs before the existence check, so stray temporary files are removed even when
        // no store file exists.
        CleanupTemporaryFiles();
        if (!File.Exists(_filePath))
        {
            return Array.Empty<XtreamConnection>();
        }

        try
        {
            await using var stream = File.OpenRead(_filePath);
            var stored = await JsonSerializer.DeserializeAsync<List<StoredXtreamConnection>>(
                stream, cancellationToken: cancellationToken).ConfigureAwait(false)
                ?? new List<StoredXtreamConnection>();
            var restored = new List<XtreamConnection>();
            foreach (var item in stored)
            {
                // Entries whose password cannot be decoded or decrypted are skipped rather than
                // failing the whole load.
                var connection = TryRestore(item);
                if (connection is not null)
                {
                    restored.Add(connection);
                }
            }
            return restored;
        }
        catch (JsonException)
        {
            // Only malformed JSON yields an empty list. I/O errors and cancellation still
            // propagate to the caller.
            return Array.Empty<XtreamConnection>();
        }
    }

    /// <summary>Persiste as conexões; a senha é protegida por DPAPI antes de gravar.</summary>
    public async Task SaveAsync(IReadOnlyList<XtreamConnection> connections, CancellationToken cancellationToken = default)
    {
        var stored = new List<StoredXtreamConnection>();
        foreach (var connection in connections)
        {
            stored.Add(new StoredXtreamConnection(
                connection.Id,
                connection.Name,
                connection.ServerUrl,
                connection.Username,
                Protect(connection.Password),
                connection.AutoConnect));
        }

        cancellationToken.ThrowIfCancellationRequested();
        var payload = JsonSerializer.SerializeToUtf8Bytes(stored);
        cancellationToken.ThrowIfCancellationRequested();
        // Cancellation is checked before and after serializing. Task.Run honours the token only
        // before the write starts, so a write already running completes.
        await Task.Run(() => DurableFile.WriteAllBytesAtomic(_filePath, payload), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Remove o arquivo de credenciais (esquecer tudo).</summary>
    public void ForgetAll()
    {
        try
        {
            // Each file is deleted on its own, so a locked or inaccessible one does not stop the
            // rest. The outer catch covers failures while enumerating the directory.
            foreach (var path in EnumerateCredentialFiles())
            {
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void CleanupTemporaryFiles()
    {
        try
        {
            // Skip(1) drops the store file itself, which EnumerateCredentialFiles always yields
            // first, so only temporary files are deleted here.
            foreach (var path in EnumerateCredentialFiles().Skip(1))
            {
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private IEnumerable<string> EnumerateCredentialFiles()
    {
        yield return _filePath;
        yield return _filePath + ".tmp";
        var fullPath = Path.GetFullPath(_filePath);
        var directory = Path.GetDirectoryName(fullPath);
        if (directory is null || !Directory.Exists(directory))
        {
            yield break;
        }
        var prefix = Path.GetFileName(_filePath) + ".";
        // Lists names of the form "<store file name>.<something>.tmp". The plain ".tmp" sibling
        // was already yielded above.
        foreach (var candidate in Directory.EnumerateFiles(directory, Path.GetFileName(_filePath) + ".*.tmp"))
        {
            var name = Path.GetFileName(candidate);
            // The middle is the name minus the prefix and the trailing ".tmp". For example, for
            // "live-tv-connections.json.<32 hex digits>.tmp" it is those 32 digits. Only names
            // whose middle parses as a GUID in "N" format are yielded.
            var middle = name.Substring(prefix.Length, name.Length - 4 - prefix.Length);
            if (Guid.TryParseExact(middle, "N", out _))
            {
                yield return candidate;
            }
        }
    }

    private static XtreamConnection? TryRestore(StoredXtreamConnection stored)
    {
        try
        {
            var encrypted = Convert.FromBase64String(stored.ProtectedPasswordBase64);
            // Decryption throws CryptographicException when the data was protected under another
            // account or is damaged, and the entry is then dropped.
            var passwordBytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            try
            {
                var password = Encoding.UTF8.GetString(passwordBytes);
                return new XtreamConnection(
                    stored.Id,
                    stored.Name,
                    stored.ServerUrl,
                    stored.Username,
                    password,
                    stored.AutoConnect);
            }
            finally
            {
                // The decrypted bytes are cleared once the string is built, but the password
                // string itself stays in memory.
                CryptographicOperations.ZeroMemory(passwordBytes);
            }
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return null;
        }
    }

    private static string Protect(string password)
    {
        var bytes = Encoding.UTF8.GetBytes(password);
        try
        {
            var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }
        finally
        {
            // The plaintext byte copy is cleared whether or not encryption succeeds.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
