/*
 * Shows a sponsor video through LibVLC, or a still image, in an overlay window placed on the owner
 * window's monitor, and reports every step through events. The calls run in order: InitializeAsync
 * builds the native player and overlay once, PreloadAsync validates and loads the media, ShowAsync
 * starts it, and WaitForCompletionAsync, StopAsync or HideAsync end it. The public steps except
 * WaitForCompletionAsync are serialized by one semaphore, and all work on LibVLC or WPF objects is
 * marshalled to the owner window's dispatcher. Each show creates a completion source, shared under
 * a lock. End of media, a player error, a timeout or a stop all try to set it, and only the first
 * one raises PlaybackCompleted.
 */
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;
using BelriNix.Application.Services;
using BelriNix.Domain.Entities;
using LibVLCSharp.Shared;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace BelriNix.Player.Windows.SponsorPlayback;

public sealed class SponsorVideoPlayer : ISponsorVideoPlayer, IAsyncDisposable
{
    private readonly Window _ownerWindow;
    private readonly SponsorPlaybackOptions _options;
    private readonly SponsorVideoValidator _validator;
    /// <summary>
    /// One-slot gate around initialize, preload, show, hide and stop. It is not reentrant, so
    /// PreloadAsync calls InitializeAsync and ShowAsync calls PreloadAsync before taking it
    /// themselves.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards the swap of _completion in ShowAsync against reads from LibVLC event threads and from
    /// WaitForCompletionAsync.
    /// </summary>
    private readonly object _completionSync = new();
    private LibVLC? _libVlc;
    private MediaPlayer? _mediaPlayer;
    private Media? _media;
    private SponsorOverlayWindow? _overlayWindow;
    /// <summary>
    /// Together with _preloadedOutput, this records what is currently loaded, so a repeated preload
    /// of the same video for the same output can be skipped.
    /// </summary>
    private SponsorVideo? _preloaded;
    private LedOutputProfile? _preloadedOutput;
    private TaskCompletionSource<SponsorPlaybackResult>? _completion;
    private DateTimeOffset _startedAt;
    private SponsorPlaybackState _state;
    private bool _disposed;
    /// <summary>
    /// The player stays muted at volume 0 through initialization and preload. Only ShowAsync turns
    /// sound on, and only when this flag is set.
    /// </summary>
    private readonly bool _enableAudio;
    /// <summary>
    /// Non-null when the preloaded file is a still image. ShowAsync then skips LibVLC, and
    /// WaitForCompletionAsync times the show by the video's Duration.
    /// </summary>
    private BitmapSource? _stillImage;

    public SponsorVideoPlayer(Window ownerWindow, SponsorPlaybackOptions options, SponsorVideoValidator validator, bool enableAudio = false)
    {
        _ownerWindow = ownerWindow ?? throw new ArgumentNullException(nameof(ownerWindow));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        _enableAudio = enableAudio;
    }

    public bool IsPlaying => _state == SponsorPlaybackState.Playing;
    public Guid? CurrentVideoId { get; private set; }
    public SponsorPlaybackState State => _state;

    /// <summary>
    /// The LED profile the next sponsor is shown with, its fill mode already in the players' names;
    /// null shows it black-backed and fitted, as it is.
    /// </summary>
    public LedOutputProfile? Output { get; set; }

    public event EventHandler<SponsorPlaybackCompletedEventArgs>? PlaybackCompleted;
    public event EventHandler<SponsorPlaybackFailedEventArgs>? PlaybackFailed;
    public event EventHandler<SponsorPlaybackStateChangedEventArgs>? StateChanged;
    public event EventHandler<SponsorOverlayWindowEventArgs>? OverlayWindowEvent;

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // A disposed player throws here, while HideAsync and StopAsync silently return.
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Later calls, including the one made by every PreloadAsync, return at once.
            if (_state != SponsorPlaybackState.Uninitialized) return;
            // Loads the native LibVLC libraries off the calling thread, for at most 10 seconds. On
            // timeout the state stays Uninitialized, so a later call tries again.
            await Task.Run(() => Core.Initialize(), cancellationToken).WaitAsync(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
            // The overlay and its VideoView are WPF objects, so they and the player are built on
            // the dispatcher thread, and the video surface is made ready before the player is
            // attached to it.
            await _ownerWindow.Dispatcher.InvokeAsync(() =>
            {
                _overlayWindow = new SponsorOverlayWindow(_ownerWindow);
                _libVlc = new LibVLC("--no-video-title-show", "--quiet");
                _mediaPlayer = new MediaPlayer(_libVlc) { EnableHardwareDecoding = true, Mute = true, Volume = 0 };
                _mediaPlayer.EndReached += OnEndReached;
                _mediaPlayer.EncounteredError += OnEncounteredError;
                _overlayWindow.EnsureVideoSurfaceReady();
                _overlayWindow.VideoView.MediaPlayer = _mediaPlayer;
                RaiseOverlayEvent("sponsor_overlay_window_created");
            }).Task.ConfigureAwait(false);
            TransitionTo(SponsorPlaybackState.Ready);
        }
        finally { _gate.Release(); }
    }

    public async Task PreloadAsync(SponsorVideo video, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(video);
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // While one sponsor plays, preloading a different one throws.
            if (IsPlaying && CurrentVideoId != video.Id) throw new InvalidOperationException("Não é possível trocar o patrocinador durante a reprodução.");
            // A video that is already preloaded for the same output is neither revalidated nor reloaded.
            if (_preloaded?.Id == video.Id && _preloadedOutput == Output) return;
            // On failure the state becomes Faulted and PlaybackFailed is raised before the error
            // code is thrown as the message.
            var validation = _validator.Validate(video, _options);
            if (!validation.IsValid || validation.Path is null)
            {
                RaiseFailure(video.Id, validation.ErrorCode ?? "SPONSOR_VALIDATION_FAILED");
                throw new InvalidOperationException(validation.ErrorCode ?? "SPONSOR_VALIDATION_FAILED");
            }
            // Images are decoded on a pool thread; videos leave _stillImage null.
            _stillImage = SponsorMedia.IsStillImage(validation.Path)
                ? await Task.Run(() => ReadStillImage(validation.Path), cancellationToken).ConfigureAwait(false)
                : null;
            await _ownerWindow.Dispatcher.InvokeAsync(() =>
            {
                // The previous media is released first. A still image gets no LibVLC media,
                // because the overlay shows the bitmap instead.
                DisposeMedia();
                if (_stillImage is null)
                {
                    _media = new Media(_libVlc!, validation.Path, FromType.FromPath, TransformOptions(Output));
                    _mediaPlayer!.Media = _media;
                    _mediaPlayer.Mute = true;
                    _mediaPlayer.Volume = 0;
                }
            }).Task.ConfigureAwait(false);
            (_preloaded, _preloadedOutput) = (video, Output);
            TransitionTo(SponsorPlaybackState.Preloaded);
        }
        finally { _gate.Release(); }
    }

    public async Task ShowAsync(SponsorVideo video, CancellationToken cancellationToken)
    {
        await PreloadAsync(video, cancellationToken).ConfigureAwait(false);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Showing the video that is already playing does nothing.
            if (IsPlaying && CurrentVideoId == video.Id) return;
            if (IsPlaying) throw new InvalidOperationException("Já existe um patrocinador em reprodução.");
            // A fresh completion source per show. Asynchronous continuations keep waiters from
            // running inline on the LibVLC thread that sets the result.
            lock (_completionSync) _completion = new TaskCompletionSource<SponsorPlaybackResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            CurrentVideoId = video.Id;
            // Complete measures ActualDuration from this instant.
            _startedAt = DateTimeOffset.UtcNow;
            // The lambda is async, and the Unwrap below makes this await last until the whole
            // lambda finishes, first-frame wait included.
            await _ownerWindow.Dispatcher.InvokeAsync(async () =>
            {
                var bounds = _overlayWindow!.PositionToOwnerMonitor();
                _overlayWindow.ApplyOutput(Output);
                _overlayWindow.SetStillImage(_stillImage);
                // A still image is shown at once with no player start, yet the state still becomes
                // Playing.
                if (_stillImage is not null)
                {
                    if (_overlayWindow.ShowOverlay()) RaiseOverlayEvent("sponsor_overlay_window_shown", bounds);
                    return;
                }
                _overlayWindow.EnsureVideoSurfaceReady();
                if (_overlayWindow.VideoView.MediaPlayer != _mediaPlayer)
                    _overlayWindow.VideoView.MediaPlayer = _mediaPlayer;
                // The overlay becomes visible only after playback has produced a video output and
                // the fill has been applied, since ApplyFill needs the video's size.
                _overlayWindow.StageForPlayback();
                RaiseOverlayEvent("sponsor_overlay_window_positioned", bounds);
                _mediaPlayer!.Mute = !_enableAudio;
                _mediaPlayer.Volume = _enableAudio ? 100 : 0;
                if (!_mediaPlayer.Play()) throw new InvalidOperationException("SPONSOR_PLAYBACK_START_FAILED");
                // ConfigureAwait(true) keeps the rest of the lambda on the dispatcher thread,
                // which ApplyFill and ShowOverlay need.
                await WaitForFirstVideoOutputAsync(_mediaPlayer, cancellationToken).ConfigureAwait(true);
                ApplyFill(_mediaPlayer, Output);
                RaiseOverlayEvent("sponsor_overlay_frame_ready", bounds);
                if (_overlayWindow.ShowOverlay()) RaiseOverlayEvent("sponsor_overlay_window_shown");
            }).Task.Unwrap().ConfigureAwait(false);
            TransitionTo(SponsorPlaybackState.Playing);
        }
        catch (Exception ex)
        {
            // Any failure raises both failure events, hides the overlay and stops the player. It
            // then rethrows the original exception with its stack trace.
            RaiseOverlayEvent("sponsor_overlay_window_failed", errorCode: "SPONSOR_PLAYBACK_START_FAILED");
            RaiseFailure(video.Id, "SPONSOR_PLAYBACK_START_FAILED");
            await _ownerWindow.Dispatcher.InvokeAsync(() => _overlayWindow?.HideOverlay()).Task.ConfigureAwait(false);
            await StopNativePlaybackAsync().ConfigureAwait(false);
            ExceptionDispatchInfo.Capture(ex).Throw();
        }
        finally { _gate.Release(); }
    }

    public async Task WaitForCompletionAsync(CancellationToken cancellationToken)
    {
        Task<SponsorPlaybackResult> completionTask;
        Guid? videoId;
        lock (_completionSync)
        {
            // Throws if no show has created a completion source yet. This method does not take the
            // gate.
            completionTask = _completion?.Task ?? throw new InvalidOperationException("Nenhum patrocinador está em reprodução.");
            videoId = CurrentVideoId;
        }
        if (_stillImage is not null)
        {
            // Without a player, the image's Duration is the whole show. If StopAsync completed it
            // first, TrySetResult fails and no second event is raised.
            await Task.Delay(_preloaded!.Duration, cancellationToken).ConfigureAwait(false);
            Complete(videoId, timedOut: false);
            return;
        }
        // The wait is bounded by the options' maximum for the preloaded duration, or for the
        // default duration when nothing is preloaded.
        var timeout = Task.Delay(_options.GetMaximumPlaybackDuration(_preloaded?.Duration ?? _options.DefaultDuration), cancellationToken);
        var winner = await Task.WhenAny(completionTask, timeout).ConfigureAwait(false);
        if (winner == timeout)
        {
            // A cancelled delay also wins WhenAny, so cancellation is rethrown here instead of
            // being treated as a timeout.
            cancellationToken.ThrowIfCancellationRequested();
            await StopNativePlaybackAsync().ConfigureAwait(false);
            // If end of media already set the result, this call changes nothing and the earlier
            // result stands.
            Complete(videoId, timedOut: true);
        }
        // Propagates whatever result or fault the completion holds.
        await completionTask.ConfigureAwait(false);
    }

    public async Task HideAsync(CancellationToken cancellationToken)
    {
        if (_disposed) return;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await HideCoreAsync().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_disposed) return;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The id is read before HideCoreAsync clears it. With nothing showing it is null, and
            // Complete does nothing.
            var id = CurrentVideoId;
            await StopNativePlaybackAsync().ConfigureAwait(false);
            Complete(id, timedOut: false);
            await HideCoreAsync().ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    private async Task HideCoreAsync()
    {
        // The fade-out delay and the hidden event happen only when HideOverlay reports true, so
        // the event follows the end of the fade.
        if (await _ownerWindow.Dispatcher.InvokeAsync(() => _overlayWindow?.HideOverlay() ?? false).Task.ConfigureAwait(false))
        {
            await Task.Delay(SponsorOverlayWindow.FadeOutDuration).ConfigureAwait(false);
            RaiseOverlayEvent("sponsor_overlay_window_hidden");
        }
        // The player is stopped after the overlay is hidden, then the current id is cleared.
        await _ownerWindow.Dispatcher.InvokeAsync(() => _mediaPlayer?.Stop()).Task.ConfigureAwait(false);
        CurrentVideoId = null;
        TransitionTo(SponsorPlaybackState.Hidden);
    }

    /// <summary>
    /// Stops the native player on the dispatcher. It changes neither the state nor CurrentVideoId.
    /// </summary>
    private Task StopNativePlaybackAsync() => _ownerWindow.Dispatcher.InvokeAsync(() => _mediaPlayer?.Stop()).Task;

    private static async Task WaitForFirstVideoOutputAsync(MediaPlayer player, CancellationToken token)
    {
        // This second check after subscribing covers an output created between the first check and
        // the subscription.
        if (player.VoutCount > 0) return;
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<MediaPlayerVoutEventArgs> handler = (_, args) =>
        {
            if (args.Count > 0) ready.TrySetResult();
        };
        player.Vout += handler;
        try
        {
            if (player.VoutCount > 0) return;
            // Waits at most 3 seconds. A timeout is rethrown with the first-frame error code as
            // its message, and the handler is removed in every case.
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(3), token).ConfigureAwait(false);
        }
        catch (TimeoutException) { throw new TimeoutException("SPONSOR_FIRST_FRAME_TIMEOUT"); }
        finally { player.Vout -= handler; }
    }

    /// <summary>
    /// The profile's rotation and mirroring as LibVLC's transform filter, in media options. The
    /// mirrors act on the turned picture, and both mirrors together are a half turn.
    /// </summary>
    private static string[] TransformOptions(LedOutputProfile? output)
    {
        // No profile means no transform options.
        if (output is null) return [];
        var (degrees, flip) = Turn(output);
        // Example: a 90 degree rotation with only a vertical mirror turns 270 degrees and flips,
        // so the type is antitranspose. Both mirrors with no rotation give 180 without a flip. Any
        // flipped value other than 0, 90 or 180 maps to antitranspose.
        var type = flip ? degrees switch { 0 => "hflip", 90 => "transpose", 180 => "vflip", _ => "antitranspose" } : degrees.ToString();
        // An unflipped 0 means no filter; 90, 180 and 270 pass straight through as transform
        // types.
        return type == "0" ? [] : [":video-filter=transform", ":transform-type=" + type];
    }

    /// <summary>The profile's transform as a clockwise turn followed, or not, by a horizontal mirror.</summary>
    private static (int Degrees, bool Flip) Turn(LedOutputProfile output)
        => ((output.RotationDegrees + (output.MirrorVertical ? 180 : 0)) % 360, output.MirrorHorizontal != output.MirrorVertical);

    /// <summary>
    /// The profile's fill mode and focus through LibVLC, once the video's size is known. Aspect ratio,
    /// crop and scale act on the decoded picture, before the transform turns it, so the output and
    /// the focus are turned back onto it first: Stretch takes the output's aspect ratio, the crop keeps
    /// the part of the picture that DisplayLayoutCalculator places inside the output, and Original
    /// and Custom keep the video's own pixels.
    /// </summary>
    private static void ApplyFill(MediaPlayer player, LedOutputProfile? output)
    {
        // Settings from the previous video are reset first. A missing profile or unknown size
        // therefore leaves the video fitted as decoded.
        player.AspectRatio = null;
        player.CropGeometry = "";
        player.Scale = 0;
        uint width = 0, height = 0;
        if (output is null || !player.Size(0, ref width, ref height) || width == 0 || height == 0) return;
        var (degrees, flip) = Turn(output);
        // Fill acts before the turn, so a quarter turn swaps the output's sides. For example, a
        // 1920x1080 output turned 90 degrees is treated as 1080x1920.
        var (outputWidth, outputHeight) = degrees is 90 or 270 ? (output.PixelHeight, output.PixelWidth) : (output.PixelWidth, output.PixelHeight);
        if (output.FillMode == ScreenFillMode.Stretch)
        {
            player.AspectRatio = $"{outputWidth}:{outputHeight}";
            return;
        }
        CropFocus[] edges = [CropFocus.Top, CropFocus.Right, CropFocus.Bottom, CropFocus.Left];
        // A mirror reverses left and right, so a left or right focus is swapped back to match the
        // unmirrored picture.
        var focus = !flip ? output.Focus : output.Focus switch { CropFocus.Left => CropFocus.Right, CropFocus.Right => CropFocus.Left, var other => other };
        // Edge foci are turned back by one position per quarter turn; for example, Top at 90
        // degrees gives index (0+4-1)%4=3, which is Left. A focus outside the edge list passes
        // unchanged.
        var edge = Array.IndexOf(edges, focus);
        var placed = DisplayLayoutCalculator.Place(outputWidth, outputHeight, (int)width, (int)height,
            new ContentLayout(output.FillMode, edge < 0 ? focus : edges[(edge + 4 - degrees / 90) % 4]));
        // Ratio of the placed width to the video's own width, used to turn output pixels back into
        // video pixels.
        var scale = placed.Width / width;
        // The part of the placed picture that falls inside the output, in video pixels. Negative X
        // or Y of the placed picture become the crop's left and top offsets.
        var (cropWidth, cropHeight) = ((int)(Math.Min(placed.Width, outputWidth) / scale), (int)(Math.Min(placed.Height, outputHeight) / scale));
        // The crop is set only when it actually removes pixels. For example, if a 1920x1080 video
        // is placed at X=-420 with scale 1 on a 1080x1080 output, the crop is 1080x1080+420+0.
        if (cropWidth < width || cropHeight < height)
            player.CropGeometry = $"{cropWidth}x{cropHeight}+{(int)(Math.Max(0, -placed.X) / scale)}+{(int)(Math.Max(0, -placed.Y) / scale)}";
        // Scale 1 shows the video at its own pixel size instead of letting LibVLC fit it.
        if (output.FillMode is ScreenFillMode.Original or ScreenFillMode.Custom) player.Scale = 1;
    }

    /// <summary>
    /// LibVLC raises these events on its own threads. Complete and RaiseOnUi handle that case.
    /// </summary>
    private void OnEndReached(object? sender, EventArgs args) => Complete(CurrentVideoId, timedOut: false);
    private void OnEncounteredError(object? sender, EventArgs args)
    {
        RaiseFailure(CurrentVideoId, "SPONSOR_PLAYBACK_ERROR");
        // After an error the completion is still set, so WaitForCompletionAsync does not hang.
        Complete(CurrentVideoId, timedOut: false);
    }

    private void Complete(Guid? videoId, bool timedOut)
    {
        // Nothing is showing, so there is nothing to complete.
        if (videoId is null) return;
        var result = new SponsorPlaybackResult(videoId.Value,
            _options.GetMaximumPlaybackDuration(_preloaded?.Duration ?? _options.DefaultDuration),
            DateTimeOffset.UtcNow - _startedAt, timedOut);
        TaskCompletionSource<SponsorPlaybackResult>? completion;
        lock (_completionSync) completion = _completion;
        // Only the call whose TrySetResult succeeds raises PlaybackCompleted, once per show.
        if (completion?.TrySetResult(result) == true)
            RaiseOnUi(() => PlaybackCompleted?.Invoke(this, new SponsorPlaybackCompletedEventArgs(result.VideoId, result.ActualDuration, result.TimedOut)));
    }

    private void RaiseFailure(Guid? videoId, string code)
    {
        // The state becomes Faulted before the failure is traced and PlaybackFailed is raised.
        TransitionTo(SponsorPlaybackState.Faulted);
        Trace.TraceError("SPONSOR_PLAYER_ERROR: {0}", code);
        RaiseOnUi(() => PlaybackFailed?.Invoke(this, new SponsorPlaybackFailedEventArgs(videoId, code)));
    }

    private void RaiseOverlayEvent(string eventName, OverlayBounds? bounds = null, string? errorCode = null)
        => RaiseOnUi(() => OverlayWindowEvent?.Invoke(this, new SponsorOverlayWindowEventArgs(eventName, bounds, errorCode)));

    private void DisposeMedia()
    {
        _media?.Dispose();
        _media = null;
    }

    private void TransitionTo(SponsorPlaybackState state)
    {
        _state = state;
        // The arguments are built now, so handlers see the id as it was at the transition, not
        // when the dispatcher runs the handler.
        var args = new SponsorPlaybackStateChangedEventArgs(state, CurrentVideoId ?? _preloaded?.Id);
        RaiseOnUi(() => StateChanged?.Invoke(this, args));
    }

    private void RaiseOnUi(Action action)
    {
        // The handler runs inline on the UI thread and is posted from other threads, and it is
        // dropped once the dispatcher has begun shutting down.
        if (_ownerWindow.Dispatcher.CheckAccess()) action();
        else if (!_ownerWindow.Dispatcher.HasShutdownStarted)
            _ownerWindow.Dispatcher.BeginInvoke(action); // never block player threads
    }

    private static BitmapSource ReadStillImage(string path)
    {
        using (var stream = File.OpenRead(path))
        {
            // Reads only the header to check the 1 to 8192 pixel limit per side without decoding.
            // The stream is closed before the real load.
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            if (frame.PixelWidth is < 1 or > 8192 || frame.PixelHeight is < 1 or > 8192)
                throw new InvalidDataException("A imagem deve ter até 8192 pixels por lado.");
        }
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes fully during EndInit, so the file is not kept open. Setting only the
        // decode width scales the height to keep the aspect ratio.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 1920;
        image.UriSource = new Uri(Path.GetFullPath(path));
        image.EndInit();
        // Freezing lets the bitmap built on a pool thread be used on the UI thread.
        image.Freeze();
        return image;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // StopAsync needs the gate, so it runs before the gate is disposed at the end.
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        await _ownerWindow.Dispatcher.InvokeAsync(() =>
        {
            // Handlers are detached before disposal so no event reaches a disposed player. The
            // player is released before the LibVLC instance it was made from.
            if (_mediaPlayer is not null) { _mediaPlayer.EndReached -= OnEndReached; _mediaPlayer.EncounteredError -= OnEncounteredError; _mediaPlayer.Dispose(); }
            DisposeMedia();
            _libVlc?.Dispose();
            if (_overlayWindow is not null)
            {
                // The VideoView is detached from the player before the window closes.
                _overlayWindow.VideoView.MediaPlayer = null;
                _overlayWindow.CloseSafely();
            }
        }).Task.ConfigureAwait(false);
        _disposed = true;
        TransitionTo(SponsorPlaybackState.Disposed);
        _gate.Dispose();
    }
}
