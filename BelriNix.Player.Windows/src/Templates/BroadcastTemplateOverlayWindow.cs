/*
 * Shows broadcast templates in a borderless, transparent, click-through window kept aligned with
 * its owner through OutputOverlayGeometry. Still images go into one Image element with a fly-in,
 * fly-out or hard-cut animation. Videos are shown by separate video overlay elements stacked above
 * the image in the same grid. A primary overlay holds the video on screen and a standby overlay
 * preloads the next one. _surfaceRevision increases with every show, swap and hide, and the async
 * video reveals compare it so a reveal superseded by a newer request is discarded. While an image
 * is up, a one-second timer keeps re-raising the window's z-order.
 */
namespace BelriNix.Player.Windows.Templates;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BelriNix.Application.Models;

public sealed class BroadcastTemplateOverlayWindow : Window
{
    /// <summary>
    /// Shared by the entry and exit flights, so both take 1.3 s.
    /// </summary>
    private static readonly Duration FlyDuration = new(System.TimeSpan.FromMilliseconds(1_300));
    private readonly Window _owner;
    private readonly Image _image;
    private readonly Grid _layers;
    /// <summary>
    /// Decoded images keyed by path, ignoring case. PreloadAsync fills it from a thread-pool task
    /// while the UI thread reads it, which is why it is concurrent.
    /// </summary>
    private readonly ConcurrentDictionary<string, BitmapSource> _cache;
    /// <summary>
    /// The overlay that is presenting, or last presented, a video. It is promoted only after a
    /// successful reveal.
    /// </summary>
    private BroadcastTemplateTransparentVideoOverlayWindow? _transparentVideoOverlay;
    /// <summary>
    /// A second overlay used to preload the next video while the primary is presenting. After a
    /// promotion it may hold the old primary.
    /// </summary>
    private BroadcastTemplateTransparentVideoOverlayWindow? _standbyVideoOverlay;
    /// <summary>
    /// Overlays with a reveal in progress. They are not reused for new preloads and are never
    /// released while listed.
    /// </summary>
    private readonly HashSet<BroadcastTemplateTransparentVideoOverlayWindow> _videoOverlaysInTransition;
    private readonly TranslateTransform _flyTransform;
    private readonly DispatcherTimer _topmostGuard;
    /// <summary>
    /// Captured by every show, swap and hide; an async step that finds a different value treats its
    /// work as stale.
    /// </summary>
    private int _surfaceRevision;
    private TemplateWindowSettings _windowSettings;
    public System.Action? AfterTopmostReasserted { get; set; }

    /// <summary>
    /// Fires once the video overlay has presented its first frame.
    /// No video visibility is reported before this point.
    /// </summary>
    public System.Action<string>? VideoTemplatePresented { get; set; }

    /// <summary>
    /// Raised with the full path, and only when the failed reveal was still the current request.
    /// </summary>
    public System.Action<string>? VideoTemplatePresentationFailed { get; set; }

    public BroadcastTemplateOverlayWindow(
        Window owner,
        TemplateWindowSettings? windowSettings = null)
    {
        _image = new Image { Stretch = System.Windows.Media.Stretch.Fill };
        _layers = new Grid { Background = System.Windows.Media.Brushes.Transparent };
        _cache = new ConcurrentDictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);
        _videoOverlaysInTransition = [];
        _flyTransform = new TranslateTransform();
        _topmostGuard = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1) };
        _owner = owner;
        // Settings are validated once here and again in UpdateWindowSettings before Position uses
        // them.
        _windowSettings = (windowSettings ?? TemplateWindowSettings.Default).Validate();
        Owner = owner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Not activated, not focusable and not hit-testable, so the overlay never takes input or
        // focus from the owner.
        ShowActivated = false;
        Focusable = false;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        Topmost = true;
        IsHitTestVisible = false;
        _image.RenderTransform = _flyTransform;
        // The image stays invisible until a show or swap sets its opacity.
        _image.Opacity = 0d;
        _layers.Children.Add(_image);
        Content = _layers;
        // Any move or resize of the owner re-runs Position so the overlay stays on the output
        // area.
        _owner.LocationChanged += OnOwnerChanged;
        _owner.SizeChanged += OnOwnerChanged;
        Position();
        // The handler is attached here, but the timer only runs while an image is shown.
        _topmostGuard.Tick += (_, _) => ReassertTopmost();
    }

    public void RefreshOutputBounds() => Position();

    public void UpdateWindowSettings(TemplateWindowSettings settings)
    {
        _windowSettings = settings.Validate();
        Position();
    }

    public void ShowTemplate(string path, TemplateVideoViewportSettings videoSettings)
    {
        // The window must already be shown and laid out before any image or video is placed in it.
        EnsureCompositionHost();
        var revision = ++_surfaceRevision;
        if (IsOverlayVideo(path))
        {
            // Reuses an overlay that already holds this video ready; otherwise takes an idle
            // overlay, which then loads it from scratch.
            var overlay = FindReadyVideoOverlay(path) ?? VideoOverlayForPreload();
            _ = ShowVideoWhenReadyAsync(
                overlay,
                path,
                videoSettings,
                revision,
                instantSwap: false);
            return;
        }

        var image = LoadImage(path);
        // When a video is on screen, the new image starts transparent so the video stays visible
        // until CompleteImageHandoff swaps them.
        var videoWasVisible = _transparentVideoOverlay?.IsPresented == true;
        // Clearing the opacity animation first lets the local Opacity value below take effect.
        _image.BeginAnimation(OpacityProperty, null);
        _image.Opacity = videoWasVisible ? 0d : 1d;
        _image.Source = image;
        Position();
        ReassertTopmost();
        _topmostGuard.Start();
        (var fromX, var fromY) = EntryOffset();
        _flyTransform.X = fromX;
        _flyTransform.Y = fromY;
        var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        _flyTransform.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(fromX, 0, FlyDuration) { EasingFunction = ease });
        _flyTransform.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(fromY, 0, FlyDuration) { EasingFunction = ease });
        CompleteImageHandoff(revision, videoWasVisible);
    }

    /// <summary>
    /// Preloads only existing, distinct paths. Only the first video is preloaded, fire-and-forget,
    /// and its failures are only traced. Images are decoded into the cache on the thread pool,
    /// where cancellation reaches the caller as OperationCanceledException.
    /// </summary>
    public async Task PreloadAsync(
        IEnumerable<string> paths,
        TemplateVideoViewportSettings videoSettings,
        System.Threading.CancellationToken token)
    {
        EnsureCompositionHost();
        var existing = paths
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var video = existing.Where(IsOverlayVideo).FirstOrDefault();
        if (video is not null)
            _ = PreloadVideoSafelyAsync(video, videoSettings, token);
        await Task.Run(() =>
        {
            foreach (var path in existing.Where(path => !IsOverlayVideo(path)))
            {
                token.ThrowIfCancellationRequested();
                LoadImage(path);
            }
        }, token).ConfigureAwait(false);
    }

    public Task PreloadVideoAsync(
        string path,
        TemplateVideoViewportSettings videoSettings,
        System.Threading.CancellationToken token) =>
        PreloadVideoSafelyAsync(path, videoSettings, token);

    /// <summary>
    /// Works like ShowTemplate, but cuts straight to the new template with no flight, for both
    /// images and video.
    /// </summary>
    public void SwapTemplate(
        string path,
        TemplateVideoViewportSettings videoSettings)
    {
        EnsureCompositionHost();
        var revision = ++_surfaceRevision;
        if (IsOverlayVideo(path))
        {
            // No flying, no opacity animation — video is a hard cut.
            var overlay = FindReadyVideoOverlay(path) ?? VideoOverlayForPreload();
            _ = ShowVideoWhenReadyAsync(
                overlay,
                path,
                videoSettings,
                revision,
                instantSwap: true);
            return;
        }

        var image = LoadImage(path);
        var imageVideoWasVisible = _transparentVideoOverlay?.IsPresented == true;
        // Cut the fly animation and snap to centre.
        _flyTransform.BeginAnimation(TranslateTransform.XProperty, null);
        _flyTransform.BeginAnimation(TranslateTransform.YProperty, null);
        _image.BeginAnimation(OpacityProperty, null);
        _flyTransform.X = 0;
        _flyTransform.Y = 0;
        _image.Opacity = imageVideoWasVisible ? 0d : 1d;
        _image.Source = image;
        Position();
        ReassertTopmost();
        _topmostGuard.Start();
        CompleteImageHandoff(revision, imageVideoWasVisible);
    }

    /// <summary>
    /// Raising the revision makes any pending video reveal discard itself. A presented video is
    /// hidden by its overlay, which then clears the image layer. Otherwise an image flies back out
    /// to the entry offset with an ease-in, and the X flight's completion clears the image.
    /// </summary>
    public void HideTemplate()
    {
        _surfaceRevision++;
        if (_transparentVideoOverlay?.IsPresented == true)
        {
            _transparentVideoOverlay.HideTemplate(OnTemplateLayerHidden);
            return;
        }

        // Nothing to animate when no image is set, for example right after a video hand-off
        // cleared it.
        if (_image.Source is null) return;
        _image.BeginAnimation(OpacityProperty, null);
        _image.Opacity = 1d;
        (var toX, var toY) = EntryOffset();
        var ease = new QuadraticEase { EasingMode = EasingMode.EaseIn };
        var flyX = new DoubleAnimation(_flyTransform.X, toX, FlyDuration)
        {
            EasingFunction = ease
        };
        flyX.Completed += (_, _) => OnTemplateLayerHidden();
        _flyTransform.BeginAnimation(TranslateTransform.XProperty, flyX);
        _flyTransform.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(_flyTransform.Y, toY, FlyDuration)
            {
                EasingFunction = ease
            });
    }

    /// <summary>
    /// Removes the template instantly, without the exit animation.
    /// </summary>
    public void HideImmediately()
    {
        // Also invalidates pending reveals, then clears the image and both video overlays without
        // animation.
        _surfaceRevision++;
        HideImageImmediately();
        _transparentVideoOverlay?.HideImmediately();
        _standbyVideoOverlay?.HideImmediately();
    }

    private void ReassertTopmost()
    {
        WindowZOrder.ReassertTopmost(this);
        // Lets the host re-order its own windows after this one is raised again.
        AfterTopmostReasserted?.Invoke();
    }

    private BroadcastTemplateTransparentVideoOverlayWindow TransparentVideoOverlay()
    {
        _transparentVideoOverlay ??= CreateVideoOverlay();
        return _transparentVideoOverlay;
    }

    private BroadcastTemplateTransparentVideoOverlayWindow CreateVideoOverlay()
    {
        var overlay = new BroadcastTemplateTransparentVideoOverlayWindow();
        // Added after the image, so a video overlay draws above the image within the grid.
        _layers.Children.Add(overlay);
        return overlay;
    }

    private BroadcastTemplateTransparentVideoOverlayWindow? FindReadyVideoOverlay(
        string path)
    {
        // A ready standby is preferred. The primary qualifies only while it shows nothing, so the
        // visible video is never loaded over.
        if (_standbyVideoOverlay is { } standby
            && standby.IsTemplateReady(path)
            && !_videoOverlaysInTransition.Contains(standby))
            return standby;
        if (_transparentVideoOverlay is { } primary
            && !primary.IsPresented
            && !_videoOverlaysInTransition.Contains(primary)
            && primary.IsTemplateReady(path))
            return primary;
        return null;
    }

    /// <summary>
    /// Picks the overlay a new video may load into: the primary if it is idle and not in a reveal,
    /// otherwise the standby. A new standby is created when none exists or the current one is
    /// mid-reveal; that one stays in _videoOverlaysInTransition and is released when its reveal
    /// ends.
    /// </summary>
    private BroadcastTemplateTransparentVideoOverlayWindow VideoOverlayForPreload()
    {
        var primary = TransparentVideoOverlay();
        if (!primary.IsPresented && !_videoOverlaysInTransition.Contains(primary))
            return primary;
        if (_standbyVideoOverlay is null
            || _videoOverlaysInTransition.Contains(_standbyVideoOverlay))
            _standbyVideoOverlay = CreateVideoOverlay();
        return _standbyVideoOverlay;
    }

    /// <summary>
    /// Skips the load when an overlay already holds this path ready. Cancellation is ignored only
    /// when it came from this token; other errors are traced and left to the later reveal.
    /// </summary>
    private async Task PreloadVideoSafelyAsync(
        string path,
        TemplateVideoViewportSettings settings,
        System.Threading.CancellationToken token)
    {
        try
        {
            if (FindReadyVideoOverlay(path) is not null) return;
            var overlay = VideoOverlayForPreload();
            await overlay.PreloadTemplateAsync(path, settings, token);
        }
        catch (System.OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (System.Exception error)
        {
            // Reveal still performs its own explicit error handling.
            Trace.TraceWarning(
                "TEMPLATE_VIDEO_PRELOAD_SKIPPED: path={0} error={1}",
                path, error);
        }
    }

    /// <summary>
    /// Loads the video into the overlay and reveals its first frame. If the request is still
    /// current when the reveal ends, the overlay becomes the primary.
    /// </summary>
    private async Task ShowVideoWhenReadyAsync(
        BroadcastTemplateTransparentVideoOverlayWindow overlay,
        string path,
        TemplateVideoViewportSettings settings,
        int revision,
        bool instantSwap)
    {
        _videoOverlaysInTransition.Add(overlay);
        var previous = default(BroadcastTemplateTransparentVideoOverlayWindow?);
        var imageGuardWasActive = default(bool);
        try
        {
            // Loading cannot be cancelled; staleness is judged only by the revision check after
            // it. ConfigureAwait(true) resumes on the window's thread, where the overlay fields
            // and the HashSet are changed.
            await overlay.PreloadTemplateAsync(path, settings, System.Threading.CancellationToken.None)
                .ConfigureAwait(true);
            if (_surfaceRevision != revision) return;
            previous = _transparentVideoOverlay;
            imageGuardWasActive = _topmostGuard.IsEnabled;
            // The callback runs at the moment of reveal. Returning false when stale stops the
            // reveal. Otherwise it removes the old video and the image so only the new frame
            // shows.
            await overlay.PresentFirstFrameAsync(
                path,
                settings,
                instantSwap,
                () =>
                {
                    if (_surfaceRevision != revision) return false;
                    if (previous is not null && !ReferenceEquals(previous, overlay))
                        previous.HideImmediately();
                    HideImageImmediately();
                    return true;
                },
                System.Threading.CancellationToken.None).ConfigureAwait(true);
            if (_surfaceRevision != revision)
            {
                // A newer request won while this reveal was awaited; the roles of
                // the primary and standby overlays stay as they are.
                if (!ReferenceEquals(previous, overlay))
                    overlay.HideImmediately();
                return;
            }
            // Example: A presents and B is the standby holding the new path. After the reveal B
            // becomes the primary and A becomes the standby, so the finally block keeps A.
            if (ReferenceEquals(_standbyVideoOverlay, overlay))
                _standbyVideoOverlay = previous;
            _transparentVideoOverlay = overlay;
            VideoTemplatePresented?.Invoke(System.IO.Path.GetFullPath(path));
        }
        catch (System.Exception error)
        {
            Trace.TraceWarning(
                "TEMPLATE_VIDEO_SHOW_SKIPPED: path={0} error={1}",
                path, error);
            // The guard was running only if an image was up; it is restarted because the reveal
            // callback may have stopped it before failing.
            if (_surfaceRevision == revision
                && imageGuardWasActive
                && IsVisible)
            {
                ReassertTopmost();
                _topmostGuard.Start();
            }
            if (_surfaceRevision == revision)
                VideoTemplatePresentationFailed?.Invoke(
                    System.IO.Path.GetFullPath(path));
        }
        finally
        {
            // Removed from the transition set first, so ReleaseIfDetached can close an overlay
            // that is no longer the primary or the standby.
            _videoOverlaysInTransition.Remove(overlay);
            // Overlays no longer held as primary or standby are closed and leave the layer tree.
            ReleaseIfDetached(overlay);
            ReleaseIfDetached(previous);
        }
    }

    /// <summary>
    /// Closes and detaches an overlay only when it is neither in a reveal, the primary nor the
    /// standby. Null is ignored.
    /// </summary>
    private void ReleaseIfDetached(BroadcastTemplateTransparentVideoOverlayWindow? overlay)
    {
        if (overlay is null
            || _videoOverlaysInTransition.Contains(overlay)
            || ReferenceEquals(overlay, _transparentVideoOverlay)
            || ReferenceEquals(overlay, _standbyVideoOverlay))
            return;
        overlay.CloseSafely();
        _layers.Children.Remove(overlay);
    }

    private void HideImageImmediately()
    {
        _topmostGuard.Stop();
        _image.BeginAnimation(OpacityProperty, null);
        _flyTransform.BeginAnimation(TranslateTransform.XProperty, null);
        _flyTransform.BeginAnimation(TranslateTransform.YProperty, null);
        _image.Source = null;
        _image.Opacity = 0d;
    }

    /// <summary>
    /// With no video visible the image is shown at once and any idle primary is hidden. Otherwise
    /// the swap waits until Render priority so the image can draw before the video is removed, and
    /// it is skipped if a newer request has taken over.
    /// </summary>
    private void CompleteImageHandoff(int revision, bool videoWasVisible)
    {
        if (!videoWasVisible)
        {
            _image.Opacity = 1d;
            _transparentVideoOverlay?.HideImmediately();
            return;
        }
        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            if (_surfaceRevision != revision) return;
            // A revision can win after BeginInvoke was queued. Do not cancel the
            // newer opaque image; the stale handoff must retain its video owner.
            _transparentVideoOverlay?.HideImmediately();
            _image.Opacity = 1d;
            ReassertTopmost();
        });
    }

    /// <summary>
    /// Repositions on every call, but shows and lays out the window only the first time, or after
    /// it has been hidden.
    /// </summary>
    private void EnsureCompositionHost()
    {
        Position();
        if (IsVisible) return;
        Show();
        UpdateLayout();
    }

    /// <summary>
    /// Runs after a fly-out or a video hide: stops the guard, clears the image and resets the
    /// transform for the next entry.
    /// </summary>
    private void OnTemplateLayerHidden()
    {
        _topmostGuard.Stop();
        _image.BeginAnimation(OpacityProperty, null);
        _image.Source = null;
        _image.Opacity = 0d;
        _flyTransform.X = 0d;
        _flyTransform.Y = 0d;
    }

    private static bool IsOverlayVideo(string path)
    {
        var extension = System.IO.Path.GetExtension(path);
        return extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".mov", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".webm", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Caches images up to a 64 MiB budget, estimating 4 bytes per pixel. Two 3840×2160 images take
    /// 66,355,200 bytes and fit. A third pushes the total over 67,108,864, so the whole cache is
    /// cleared before the third is stored. A single 7680×4320 image (132,710,400 bytes) is returned
    /// but never cached.
    /// </summary>
    private BitmapSource LoadImage(string path)
    {
        if (_cache.TryGetValue(path, out var cached))
            return cached;
        var decoded = DecodeImage(path);
        var decodedBytes = (long)decoded.PixelWidth * decoded.PixelHeight * 4L;
        if (_cache.Values.Sum(value => (long)value.PixelWidth * value.PixelHeight * 4L)
            + decodedBytes > 64L * 1024L * 1024L)
            _cache.Clear();
        if (decodedBytes <= 64L * 1024L * 1024L) _cache[path] = decoded;
        return decoded;
    }

    private static BitmapSource DecodeImage(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the full file during EndInit, and Freeze lets an image decoded on a pool
        // thread be used on the UI thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new System.Uri(path);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private (double X, double Y) EntryOffset() =>
        (-Width * 0.4, Height * 0.4);

    /// <summary>
    /// Unsubscribing from the owner stops later moves and resizes from positioning a closed window.
    /// The standby is closed separately only when it is a different object from the primary.
    /// </summary>
    public void CloseSafely()
    {
        _topmostGuard.Stop();
        _owner.LocationChanged -= OnOwnerChanged;
        _owner.SizeChanged -= OnOwnerChanged;
        _transparentVideoOverlay?.CloseSafely();
        if (!ReferenceEquals(_standbyVideoOverlay, _transparentVideoOverlay))
            _standbyVideoOverlay?.CloseSafely();
        if (IsLoaded) Close();
    }

    private void OnOwnerChanged(object? sender, System.EventArgs e) => Position();

    private void Position() => OutputOverlayGeometry.Apply(this, _owner, _windowSettings);
}
