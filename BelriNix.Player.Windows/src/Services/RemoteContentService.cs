using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using BelriNix.Application.Services;
using BelriNix.Infrastructure.Online;
using BelriNix.Infrastructure.Persistence;

namespace BelriNix.Player.Windows.Services;

/// <summary>
/// Applies the signed content publication handed on by RemoteSupportService: the manifest is
/// validated, every file is downloaded part by part and inspected in a child process, the
/// publication is stored in the local database and the screen is refreshed. One publication is
/// worked on at a time, on a background loop; Snapshot reports its progress to the panel.
/// </summary>
public sealed class RemoteContentService : IAsyncDisposable
{
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false });
    private readonly Guid _installationId;
    private readonly AdminWindow _window;
    private readonly LocalMvpService _service;
    private readonly RemoteContentRepository _repository;
    private readonly RemoteContentDownloader _downloader;
    private readonly Func<bool> _isCommercialAuthorized;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _signal = new(0);
    private readonly object _sync = new();
    private readonly Task _loop;
    private SupportEnvelope? _pending, _handled;
    private CancellationTokenSource? _operation;
    private volatile bool _authorized;

    public RemoteContentStatus Snapshot { get; private set; } = new();

    public RemoteContentService(Guid installationId, AdminWindow window, LocalMvpService service, LocalDatabase database, SupportCredentialStore credentials, string mediaRoot, Func<bool> isCommercialAuthorized, IDeviceRequestProof proof)
    {
        _installationId = installationId; _window = window; _service = service;
        _repository = new RemoteContentRepository(database);
        _downloader = new RemoteContentDownloader(Http, installationId, () => credentials.Token, Path.Combine(mediaRoot, "remote"), proof);
        _isCommercialAuthorized = isCommercialAuthorized;
        _loop = Task.Run(RunAsync);
    }

    private bool IsAuthorized => _authorized && _isCommercialAuthorized();

    /// <summary>
    /// Losing the commercial licence cancels the publication in progress; it is taken up again
    /// when the panel hands it on after the licence returns.
    /// </summary>
    public void SetLicenseAuthorization(bool authorized)
    {
        _authorized = authorized;
        if (!authorized) lock (_sync) _operation?.Cancel();
    }

    /// <summary>
    /// Queues a content envelope. The panel repeats it on every poll, so the envelope being worked
    /// on and the last one that reached a final result are ignored.
    /// </summary>
    public void Accept(SupportEnvelope envelope)
    {
        lock (_sync)
        {
            if (envelope == _pending || envelope == _handled) return;
            _pending = envelope;
        }
        _signal.Release();
    }

    private async Task RunAsync()
    {
        try
        {
            var applied = await _repository.RevisionAsync(_stop.Token).ConfigureAwait(false);
            Snapshot = new RemoteContentStatus(applied, applied, applied > 0 ? "applied" : "idle");
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Trace.TraceWarning("REMOTE_CONTENT_STATE_UNREADABLE: {0}", ex.GetType().Name); }
        catch (OperationCanceledException) { return; }
        while (!_stop.IsCancellationRequested)
        {
            try { await _signal.WaitAsync(_stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            SupportEnvelope? envelope;
            lock (_sync) envelope = _pending;
            if (envelope is null) continue;
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            lock (_sync) _operation = operation;
            // A rejected or conflicting publication is final until the panel sends another one;
            // any other failure is retried when the panel hands the envelope on again.
            var final = false;
            try
            {
                if (!IsAuthorized) throw new OperationCanceledException();
                await ApplyAsync(envelope, operation.Token).ConfigureAwait(false);
                final = true;
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
            catch (OperationCanceledException) when (operation.IsCancellationRequested || !IsAuthorized) { Snapshot = Snapshot with { State = "blocked" }; }
            catch (RemoteContentConflictException ex)
            {
                final = true;
                Trace.TraceWarning("REMOTE_CONTENT_CONFLICT: {0}", ex.ItemId);
                Snapshot = Snapshot with { State = "conflict", Error = ex.Message, ItemId = ex.ItemId };
            }
            catch (Exception ex)
            {
                final = ex is InvalidDataException;
                Trace.TraceWarning("REMOTE_CONTENT_FAILED: {0}", ex.GetType().Name);
                Snapshot = Snapshot with { State = "failed", Error = ex.Message };
            }
            finally
            {
                lock (_sync)
                {
                    _operation = null;
                    if (final) _handled = envelope;
                    if (_pending == envelope) _pending = null;
                }
            }
        }
    }

    private async Task ApplyAsync(SupportEnvelope envelope, CancellationToken token)
    {
        var manifest = RemoteContentProtocol.Validate(envelope, _installationId, DateTimeOffset.UtcNow);
        var applied = await _repository.RevisionAsync(token).ConfigureAwait(false);
        if (manifest.Revision < applied) throw new InvalidDataException("Stale content publication.");
        if (manifest.Revision == applied)
        {
            Snapshot = new RemoteContentStatus(applied, applied, "applied", 100);
            return;
        }
        var total = Math.Max(1L, manifest.Items.Sum(item => item.Size));
        long done = 0;
        var prepared = new List<PreparedRemoteContent>();
        foreach (var item in manifest.Items)
        {
            var offset = done;
            Snapshot = new RemoteContentStatus(manifest.Revision, applied, "downloading", (int)(offset * 100 / total), ItemId: item.Id);
            // Progress reports arrive asynchronously, so a late one only updates the item still
            // downloading.
            var progress = new Progress<long>(bytes =>
            {
                var current = Snapshot;
                if (current.State == "downloading" && current.ItemId == item.Id) Snapshot = current with { Progress = (int)((offset + bytes) * 100 / total) };
            });
            var path = await _downloader.DownloadAsync(item, progress, token).ConfigureAwait(false);
            Snapshot = Snapshot with { State = "validating" };
            await InspectInChildProcessAsync(path, item, token).ConfigureAwait(false);
            string sha256;
            await using (var stream = File.OpenRead(path))
                sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream, token).ConfigureAwait(false)).ToLowerInvariant();
            prepared.Add(new PreparedRemoteContent(item, path, sha256));
            done += item.Size;
        }
        if (!IsAuthorized) throw new OperationCanceledException(token);
        Snapshot = new RemoteContentStatus(manifest.Revision, applied, "applying", 100);
        await _repository.ApplyAsync(manifest, prepared, token).ConfigureAwait(false);
        _downloader.PruneUnreferenced(await _repository.ReferencedPathsAsync(token).ConfigureAwait(false), DateTime.UtcNow);
        var published = await _service.PublishAsync(token).ConfigureAwait(false);
        await _window.Dispatcher.InvokeAsync(() => _window.ApplyRemoteContentAsync(published, token), System.Windows.Threading.DispatcherPriority.Background, token).Task.Unwrap().ConfigureAwait(false);
        Snapshot = new RemoteContentStatus(manifest.Revision, manifest.Revision, "applied", 100);
    }

    /// <summary>
    /// Starts this player again with "--validate-content-file", the file and a descriptor file
    /// holding its manifest item; only exit code 0 lets the file be used.
    /// </summary>
    private static async Task InspectInChildProcessAsync(string file, RemoteContentItem item, CancellationToken token)
    {
        var descriptor = file + ".inspect.json";
        await File.WriteAllTextAsync(descriptor, JsonSerializer.Serialize(item, SupportProtocol.Json), token).ConfigureAwait(false);
        try
        {
            var start = new ProcessStartInfo(Environment.ProcessPath ?? throw new IOException("Player path unavailable.")) { UseShellExecute = false, CreateNoWindow = true };
            start.ArgumentList.Add("--validate-content-file");
            start.ArgumentList.Add(file);
            start.ArgumentList.Add(descriptor);
            using var child = Process.Start(start) ?? throw new IOException("Content inspection unavailable.");
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromMinutes(2));
            try { await child.WaitForExitAsync(deadline.Token).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                child.Kill(true);
                if (token.IsCancellationRequested) throw;
                throw new TimeoutException("Content inspection timed out.");
            }
            if (child.ExitCode != 0) throw new InvalidDataException("Content file inspection failed.");
        }
        finally { File.Delete(descriptor); }
    }

    /// <summary>
    /// Runs in the child process: returns 0 when the file matches the manifest item written in the
    /// descriptor file, 2 otherwise. Images are decoded here too, so a decoder fault ends the
    /// child and never the player.
    /// </summary>
    public static async Task<int> InspectFileInChildProcessAsync(string file, string descriptor)
    {
        try
        {
            var item = JsonSerializer.Deserialize<RemoteContentItem>(await File.ReadAllBytesAsync(descriptor).ConfigureAwait(false), SupportProtocol.Json)
                ?? throw new InvalidDataException("Missing content descriptor.");
            var result = InspectFile(file, item);
            if (result == 0 && item.Extension is ".png" or ".jpg" or ".jpeg") DecodeImage(file);
            return result;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("REMOTE_CONTENT_INSPECTION_REFUSED: {0}", ex.GetType().Name);
            return 2;
        }
    }

    /// <summary>
    /// The file must carry the item's extension and exact size, and begin with the signature of
    /// that format (PNG, JPEG, an MP4/MOV "ftyp" box or the WebM EBML header).
    /// </summary>
    public static int InspectFile(string file, RemoteContentItem item)
    {
        var info = new FileInfo(file);
        if (!info.Exists || !string.Equals(info.Extension, item.Extension, StringComparison.OrdinalIgnoreCase) || info.Length != item.Size) return 2;
        var header = new byte[12];
        using (var stream = info.OpenRead())
            if (stream.ReadAtLeast(header, header.Length, false) != header.Length) return 2;
        var matches = item.Extension switch
        {
            ".png" => header.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }),
            ".jpg" or ".jpeg" => header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF,
            ".mp4" or ".mov" => header.AsSpan(4, 4).SequenceEqual("ftyp"u8),
            ".webm" => header.AsSpan(0, 4).SequenceEqual(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }),
            _ => false
        };
        return matches ? 0 : 2;
    }

    private static void DecodeImage(string file)
    {
        using var stream = File.OpenRead(file);
        var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count != 1 || decoder.Frames[0].PixelWidth <= 0 || decoder.Frames[0].PixelHeight <= 0)
            throw new InvalidDataException("Content image unreadable.");
    }

    /// <summary>
    /// The loop gets four seconds to finish the step it is on.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        try { await _loop.WaitAsync(TimeSpan.FromSeconds(4)).ConfigureAwait(false); }
        catch (TimeoutException) { Trace.TraceWarning("REMOTE_CONTENT_SHUTDOWN_TIMEOUT"); }
    }
}
