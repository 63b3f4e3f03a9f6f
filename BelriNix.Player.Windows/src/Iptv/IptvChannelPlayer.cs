/*
 * Embeds a LibVLC player for IPTV streams in a WPF VideoView, starting muted. Native work goes
 * through the _native queue, while the view is created on the dispatcher; PlayAsync runs
 * InitializeAsync itself, then swaps the media and waits for playback to start. Once a channel
 * plays, a VLC error, end of stream or a CheckHealth stall raises Failed once on the dispatcher,
 * unless a newer PlayAsync or StopAsync has bumped the operation version. DisposeAsync detaches
 * the view before releasing the native objects.
 */
using System.Diagnostics;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;

namespace BelriNix.Player.Windows.Iptv;

/// <summary>Player de canais IPTV embutido, silencioso por padrão e sem chamadas de rede bloqueantes na UI.</summary>
public sealed class IptvChannelPlayer : IAsyncDisposable
{
    private readonly NativePlaybackQueue _native = new();
    /// <summary>
    /// Lets one InitializeAsync run at a time, so concurrent callers create a single LibVLC and
    /// view.
    /// </summary>
    private readonly SemaphoreSlim _initialization = new(1, 1);
    private readonly Dispatcher _dispatcher;
    private LibVLC? _libVlc;
    private MediaPlayer? _mediaPlayer;
    private Media? _media;
    private Uri? _currentUrl;
    /// <summary>
    /// Starts true, so new streams stay silent until SetMutedAsync changes it.
    /// </summary>
    private volatile bool _muted = true;
    private volatile bool _playing;
    private volatile bool _disposed;
    /// <summary>
    /// 0/1 latch: the first failure after a successful start sets it, and later failures are
    /// ignored until the next PlayAsync succeeds.
    /// </summary>
    private int _failurePending;
    /// <summary>
    /// Bumped by PlayAsync and StopAsync; a Failed callback captured under an older value is
    /// dropped.
    /// </summary>
    private long _operationVersion;
    /// <summary>
    /// Stopwatch timestamp of the last TimeChanged, or of the moment playback started.
    /// </summary>
    private long _lastProgress;

    public IptvChannelPlayer(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public VideoView? VideoView { get; private set; }
    public MediaPlayer? MediaPlayer => _mediaPlayer;
    public bool HasActiveChannel => _playing;

    public event EventHandler? Failed;

    public async Task InitializeAsync(CancellationToken token = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _initialization.WaitAsync(token);
        try
        {
            if (VideoView is not null)
            {
                return;
            }

            await _native.RunAsync(() =>
            {
                if (_libVlc is not null)
                {
                    return Task.CompletedTask;
                }

                Core.Initialize();
                _libVlc = new LibVLC(
                    "--no-video-title-show",
                    "--quiet",
                    "--network-caching=1200",
                    "--aout=directsound");
                _mediaPlayer = new MediaPlayer(_libVlc)
                {
                    Volume = 0,
                    Mute = true,
                    EnableHardwareDecoding = true
                };
                // These handlers stay subscribed for the player's lifetime; only DisposeAsync
                // removes them.
                _mediaPlayer.EncounteredError += OnFailure;
                _mediaPlayer.EndReached += OnFailure;
                _mediaPlayer.TimeChanged += OnProgress;
                return Task.CompletedTask;
            }, token);

            // Checked again so a cancel or dispose during native setup creates no view.
            token.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(_disposed, this);
            await _dispatcher.InvokeAsync(() =>
            {
                VideoView ??= new VideoView { Focusable = false };
                return VideoView;
            });
        }
        finally
        {
            _initialization.Release();
        }
    }

    private void OnProgress(object? sender, MediaPlayerTimeChangedEventArgs args)
    {
        Interlocked.Exchange(ref _lastProgress, Stopwatch.GetTimestamp());
    }

    private void OnFailure(object? sender, EventArgs args)
    {
        // Errors during startup stop here because _playing is false while PlayAsync waits; they
        // only fault that call's own signal.
        if (!_playing || _disposed || Interlocked.Exchange(ref _failurePending, 1) != 0)
        {
            return;
        }

        _playing = false;
        var version = Interlocked.Read(ref _operationVersion);
        if (!_dispatcher.HasShutdownStarted)
        {
            _dispatcher.BeginInvoke(() =>
            {
                if (!_disposed && version == Interlocked.Read(ref _operationVersion))
                {
                    Failed?.Invoke(this, EventArgs.Empty);
                }
            });
        }
    }

    public async Task PlayAsync(Uri url, CancellationToken token = default)
    {
        // Bumped before initializing, so a Failed queued for the previous stream is discarded even
        // while this call waits.
        Interlocked.Increment(ref _operationVersion);
        await InitializeAsync(token).ConfigureAwait(false);
        await _native.RunAsync(async () =>
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _playing = false;
            // Continuations run asynchronously, so the awaiting code does not resume inline on the
            // thread raising the player event.
            var signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<EventArgs> playing = (_, _) => signal.TrySetResult();
            EventHandler<EventArgs> failed = (_, _) => signal.TrySetException(new InvalidOperationException("O sinal não está disponível."));
            _mediaPlayer!.Stop();
            token.ThrowIfCancellationRequested();
            _media?.Dispose();
            _media = new Media(_libVlc!, url);
            _mediaPlayer.Playing += playing;
            _mediaPlayer.EncounteredError += failed;
            _mediaPlayer.EndReached += failed;
            try
            {
                _mediaPlayer.Media = _media;
                ApplyMute();
                if (!_mediaPlayer.Play())
                {
                    throw new InvalidOperationException("Não foi possível iniciar o canal.");
                }

                // Fails with a TimeoutException after 18 seconds; an error or end of stream before
                // Playing faults the signal instead.
                await signal.Task.WaitAsync(TimeSpan.FromSeconds(18), token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                _currentUrl = url;
                Interlocked.Exchange(ref _failurePending, 0);
                Interlocked.Exchange(ref _lastProgress, Stopwatch.GetTimestamp());
                // Set last, after the latch reset and the fresh timestamp, so CheckHealth never
                // measures from a stale time.
                _playing = true;
                Trace.TraceInformation("IPTV_PLAYING");
            }
            catch
            {
                // Clearing the URL makes RestartVideoOutputAsync do nothing after a failed start.
                _currentUrl = null;
                _mediaPlayer.Stop();
                throw;
            }
            finally
            {
                _mediaPlayer.Playing -= playing;
                _mediaPlayer.EncounteredError -= failed;
                _mediaPlayer.EndReached -= failed;
            }
        }, token).ConfigureAwait(false);
    }

    public void CheckHealth()
    {
        // More than 15 seconds without TimeChanged while playing counts as a failure, reported
        // through the same once-only path.
        if (_playing && Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastProgress)) > TimeSpan.FromSeconds(15))
        {
            OnFailure(this, EventArgs.Empty);
        }
    }

    public void DetachPreview()
    {
        if (VideoView is not null)
        {
            VideoView.MediaPlayer = null;
        }
    }

    public void AttachPreview()
    {
        if (VideoView is null)
        {
            return;
        }

        // Lays out the view before the player is handed back, and reassigns it only when it
        // differs.
        VideoView.UpdateLayout();
        if (!ReferenceEquals(VideoView.MediaPlayer, _mediaPlayer))
        {
            VideoView.MediaPlayer = _mediaPlayer;
        }
    }

    public Task SetMutedAsync(bool muted)
    {
        // Stored before queuing, so any later ApplyMute, including the one inside PlayAsync, uses
        // the new value.
        _muted = muted;
        return _native.RunAsync(() =>
        {
            if (!_disposed)
            {
                ApplyMute();
            }

            return Task.CompletedTask;
        });
    }

    private void ApplyMute()
    {
        if (_mediaPlayer is not null)
        {
            _mediaPlayer.Mute = _muted;
            _mediaPlayer.Volume = _muted ? 0 : 100;
        }
    }

    public Task RestartVideoOutputAsync(CancellationToken token = default)
    {
        var url = _currentUrl;
        // Replays the current URL through a full PlayAsync.
        return url is null ? Task.CompletedTask : PlayAsync(url, token);
    }

    public Task StopAsync(CancellationToken token = default)
    {
        return _native.RunAsync(() =>
        {
            // Bumping the version drops any Failed already queued for the stopped stream.
            Interlocked.Increment(ref _operationVersion);
            _playing = false;
            _currentUrl = null;
            _mediaPlayer?.Stop();
            return Task.CompletedTask;
        }, token);
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so OnFailure and queued Failed callbacks stop acting; a second call returns
        // early.
        _disposed = true;
        _playing = false;
        // The view is detached on the dispatcher before the native player it shows is disposed.
        await _dispatcher.InvokeAsync(() => { if (VideoView is not null) VideoView.MediaPlayer = null; });
        await _native.RunAsync(() =>
        {
            if (_mediaPlayer is not null)
            {
                _mediaPlayer.EncounteredError -= OnFailure;
                _mediaPlayer.EndReached -= OnFailure;
                _mediaPlayer.TimeChanged -= OnProgress;
                _mediaPlayer.Stop();
                _mediaPlayer.Dispose();
            }

            _media?.Dispose();
            _libVlc?.Dispose();
            _media = null;
            _mediaPlayer = null;
            _libVlc = null;
            _currentUrl = null;
            return Task.CompletedTask;
        });
    }
}
