/*
 * Downloads content assets for one installation into a local folder, naming each file by its asset
 * id in "N" format plus extension. A download first fetches a small descriptor and validates it
 * against the item. It then either accepts an existing complete file whose per-part SHA-256 hashes
 * match, or resumes into a ".partial" file part by part and moves it into place once every part
 * checks out. Every request goes through GetAsync, which adds the bearer credential and optional
 * device proof, limits the time to 90 seconds and caps the response size. PruneUnreferenced
 * removes old asset files that are absent from a caller's set.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace BelriNix.Infrastructure.Online;

public sealed class RemoteContentDownloader
{
    private readonly HttpClient http;
    private readonly Guid installation;
    /// <summary>
    /// Invoked on every request, so a changed credential takes effect on the next call.
    /// </summary>
    private readonly Func<string?> credential;
    private readonly IDeviceRequestProof? deviceProof;

    public RemoteContentDownloader(
        HttpClient http,
        Guid installation,
        Func<string?> credential,
        string root,
        IDeviceRequestProof? deviceProof = null)
    {
        this.http = http;
        this.installation = installation;
        this.credential = credential;
        this.deviceProof = deviceProof;
        // Normalised once so AssetPath and the pruning comparison against FileInfo.FullName both
        // use absolute paths.
        Root = Path.GetFullPath(root);
    }
    public string Root { get; }
    /// <summary>
    /// Extension is appended without a separator, so it must carry its own leading dot.
    /// </summary>
    public string AssetPath(RemoteContentItem item) => Path.Combine(Root, item.AssetId.ToString("N") + item.Extension);

    /// <summary>
    /// Only files shaped like assets are touched: a GUID in "N" form with one of four extensions,
    /// optionally followed by ".partial", which [..^8] strips because it is eight characters long.
    /// Reparse points are skipped, files written in the last 7 days are kept, and referenced is
    /// matched against full paths using the set's own comparer.
    /// </summary>
    public void PruneUnreferenced(ISet<string> referenced, DateTime utcNow)
    {
        if (!Directory.Exists(Root)) return;
        foreach (var candidate in Directory.EnumerateFiles(Root))
        {
            var file = new FileInfo(candidate);
            var name = file.Name.EndsWith(".partial", StringComparison.Ordinal)
                ? file.Name[..^8]
                : file.Name;
            if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(name), "N", out _)
                || Path.GetExtension(name) is not ((".mp4") or (".mov") or (".webm") or (".png")))
            {
                continue;
            }
            if ((file.Attributes & FileAttributes.ReparsePoint) != 0
                || file.LastWriteTimeUtc > utcNow.AddDays(-7)
                || referenced.Contains(file.FullName)) continue;
            try { file.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    public async Task<string> DownloadAsync(
        RemoteContentItem item,
        IProgress<long>? progress,
        CancellationToken token)
    {
        Directory.CreateDirectory(Root);
        // The descriptor response is capped at 16384 bytes, which also keeps GetAsync from
        // throttling it.
        var metadata = await GetAsync(item.AssetId, "metadata=1", 16384, token);
        var descriptor = RemoteContentProtocol.ValidateDescriptor(metadata, item);
        var path = AssetPath(item);
        var partial = path + ".partial";
        // A complete file is reused only after every part hash is rechecked; progress then jumps
        // straight to the full size.
        if (File.Exists(path) && await VerifyExistingAsync(path, descriptor, token))
        {
            progress?.Report(item.Size);
            return path;
        }
        var drive = new DriveInfo(Path.GetPathRoot(Root)!);
        var existingPartialSize = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        // The remaining bytes plus a 256 MiB margin (256L << 20) must fit. Example: a 1 GiB item
        // with a 400 MiB partial needs 624 MiB plus 256 MiB free. Math.Max keeps an oversized
        // partial from making the need negative.
        if (drive.AvailableFreeSpace
            < Math.Max(0, item.Size - existingPartialSize) + (256L << 20))
        {
            throw new IOException("CONTENT_STORAGE");
        }
        // FileShare.None stops a second download of the same asset from opening the partial, and
        // OpenOrCreate keeps earlier bytes so they can be resumed.
        await using var output = new FileStream(partial, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 65536, true);
        // A partial longer than the item cannot be valid, so it is truncated to start over.
        if (output.Length > item.Size) output.SetLength(0);
        foreach (var part in descriptor.Parts)
        {
            token.ThrowIfCancellationRequested();
            // Position comes from the index, so part 3 starts at 3 × ChunkBytes regardless of
            // where it appears in the list.
            var offset = part.Index * (long)RemoteContentProtocol.ChunkBytes;
            var existing = new byte[part.Size];
            output.Position = offset;
            // Existing bytes are checked only when the whole part is present on disk.
            if (output.Length >= offset + part.Size)
            {
                await output.ReadExactlyAsync(existing, token);
                if (Matches(existing, part.Sha256))
                {
                    progress?.Report(offset + part.Size);
                    continue;
                }
            }
            // Truncating at this offset discards everything after it, so later parts fail the
            // length check and are fetched again as well.
            output.SetLength(offset);
            var bytes = await GetAsync(item.AssetId, "part=" + part.Index, part.Size, token);
            // Both length and hash are checked before anything is written.
            if (bytes.Length != part.Size || !Matches(bytes, part.Sha256))
                throw new InvalidDataException("Content part integrity failure.");
            output.Position = offset;
            await output.WriteAsync(bytes, token);
            await output.FlushAsync(token);
            progress?.Report(offset + part.Size);
            // The 250 ms pause follows only fetched parts; parts already on disk continue without
            // delay.
            await Task.Delay(250, token);
        }
        // The handle is closed explicitly so File.Move can replace any existing target with the
        // finished file.
        await output.DisposeAsync();
        File.Move(partial, path, true);
        return path;
    }

    /// <summary>
    /// The hex hash is decoded and compared in fixed time; a digest of a different length simply
    /// compares unequal.
    /// </summary>
    private static bool Matches(byte[] bytes, string hash)
        => CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(bytes), Convert.FromHexString(hash));
    /// <summary>
    /// Parts are read back to back in list order rather than by seeking to each index.
    /// </summary>
    private static async Task<bool> VerifyExistingAsync(
        string path,
        RemoteContentDescriptor descriptor,
        CancellationToken token)
    {
        await using var input = File.OpenRead(path);
        if (input.Length != descriptor.Size) return false;
        foreach (var part in descriptor.Parts)
        {
            var bytes = new byte[part.Size];
            await input.ReadExactlyAsync(bytes, token);
            if (!Matches(bytes, part.Sha256)) return false;
        }
        return true;
    }

    private async Task<byte[]> GetAsync(
        Guid asset,
        string query,
        int maximum,
        CancellationToken token)
    {
        // The linked source ends the request on either caller cancellation or the 90-second
        // deadline.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(90));
        var url = "https://www.content-host.example/.netlify/functions"
            + $"/resenha-content-device?installationId={installation:D}&assetId={asset:D}&" + query;
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // A missing credential fails before any request is sent.
        var secret = credential() ?? throw new HttpRequestException("Missing content credential.");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
        if (deviceProof is not null)
            await deviceProof.ApplyAsync(request, installation, secret, deadline.Token).ConfigureAwait(false);
        // ResponseHeadersRead lets the announced length be rejected before the body is read.
        using var response = await http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            deadline.Token);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength is { } announced
            && announced > maximum)
            throw new InvalidDataException("Oversized content response.");
        await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var output = new MemoryStream();
        var buffer = new byte[65536];
        int read;
        while ((read = await input.ReadAsync(buffer, deadline.Token)) > 0)
        {
            // The running total is also checked, since a response may announce no length or a
            // wrong one.
            if (output.Length + read > maximum)
                throw new InvalidDataException("Oversized content response.");
            await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
            // Only requests allowed more than 16384 bytes (the part bodies) are throttled, with a
            // 60 ms pause per buffer read.
            if (maximum > 16384)
                await Task.Delay(60, deadline.Token);
        }
        return output.ToArray();
    }
}
