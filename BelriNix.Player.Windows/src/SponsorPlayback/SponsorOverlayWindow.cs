using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using BelriNix.Application.Models;
using BelriNix.Player.Windows.Templates;
using LibVLCSharp.WPF;

namespace BelriNix.Player.Windows.SponsorPlayback;

/// <summary>
/// The window SponsorVideoPlayer plays into: topmost over the owner's output area, holding the
/// LibVLC video surface or, for image sponsors, a still image. It is opaque, because a layered
/// window cannot show the native video surface. Every call must come from the UI dispatcher.
/// </summary>
public sealed class SponsorOverlayWindow : Window
{
    /// <summary>How long the content fades before the window hides; the player waits this long.</summary>
    public static TimeSpan FadeOutDuration { get; } = TimeSpan.FromMilliseconds(350);

    private readonly Window _owner;
    private readonly OverlayWindowLifecycle _lifecycle = new();
    private readonly OverlayUiDispatcherGuard _guard;
    private readonly Grid _root = new() { Background = Brushes.Black };
    private readonly Image _still = new() { Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed };

    public SponsorOverlayWindow(Window owner)
    {
        _owner = owner;
        _guard = new OverlayUiDispatcherGuard(() => Dispatcher.CheckAccess());
        Owner = owner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        Topmost = true;
        Background = Brushes.Black;
        _root.Children.Add(VideoView);
        _root.Children.Add(_still);
        Content = _root;
        // Closing the screen closes its owned windows; CloseSafely must not close this one again.
        Closed += (_, _) => _lifecycle.Close();
    }

    public VideoView VideoView { get; } = new();

    /// <summary>
    /// Creates the window handle without showing the window, so the video view builds the native
    /// surface LibVLC draws into.
    /// </summary>
    public void EnsureVideoSurfaceReady()
    {
        _guard.EnsureAccess();
        new WindowInteropHelper(this).EnsureHandle();
        UpdateLayout();
    }

    /// <summary>Covers the owner's output area, as the other overlays do, and reports it.</summary>
    public OverlayBounds PositionToOwnerMonitor()
    {
        _guard.EnsureAccess();
        OutputOverlayGeometry.Apply(this, _owner);
        return OverlayBoundsCalculator.FromMonitorRectangle((int)Left, (int)Top, (int)(Left + Width), (int)(Top + Height));
    }

    /// <summary>
    /// The LED profile's background colour, and for a still image its fill mode, focus, rotation and
    /// mirroring (the video takes them from LibVLC); null gives back black and Uniform.
    /// </summary>
    public void ApplyOutput(LedOutputProfile? output)
    {
        _guard.EnsureAccess();
        _root.Background = Background = output is null ? Brushes.Black : new SolidColorBrush((Color)ColorConverter.ConvertFromString(output.BackgroundColor));
        _still.Stretch = output?.FillMode switch
        {
            ScreenFillMode.UniformToFill => Stretch.UniformToFill,
            ScreenFillMode.Stretch => Stretch.Fill,
            ScreenFillMode.Original or ScreenFillMode.Custom => Stretch.None,
            _ => Stretch.Uniform
        };
        _still.HorizontalAlignment = output?.Focus switch { CropFocus.Left => HorizontalAlignment.Left, CropFocus.Right => HorizontalAlignment.Right, _ => HorizontalAlignment.Center };
        _still.VerticalAlignment = output?.Focus switch { CropFocus.Top => VerticalAlignment.Top, CropFocus.Bottom => VerticalAlignment.Bottom, _ => VerticalAlignment.Center };
        // The mirrors act on the turned image, as in the video's transform.
        _still.LayoutTransform = output is null ? Transform.Identity : new TransformGroup
        {
            Children = { new RotateTransform(output.RotationDegrees), new ScaleTransform(output.MirrorHorizontal ? -1 : 1, output.MirrorVertical ? -1 : 1) }
        };
    }

    /// <summary>An image replaces the video surface; null brings the video surface back.</summary>
    public void SetStillImage(BitmapSource? image)
    {
        _guard.EnsureAccess();
        _still.Source = image;
        _still.Visibility = image is null ? Visibility.Collapsed : Visibility.Visible;
        VideoView.Visibility = image is null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Readies the surface at full opacity, still hidden, so playback can start on it.</summary>
    public void StageForPlayback()
    {
        _guard.EnsureAccess();
        _root.BeginAnimation(OpacityProperty, null);
        _root.Opacity = 1;
        EnsureVideoSurfaceReady();
    }

    public bool ShowOverlay()
    {
        _guard.EnsureAccess();
        if (!_lifecycle.Show()) return false;
        _root.BeginAnimation(OpacityProperty, null);
        _root.Opacity = 1;
        Show();
        WindowZOrder.ReassertTopmost(this);
        return true;
    }

    /// <summary>
    /// Fades the content out, then hides the window; false when it was not showing.
    /// </summary>
    public bool HideOverlay()
    {
        _guard.EnsureAccess();
        if (!_lifecycle.Hide()) return false;
        var fade = new DoubleAnimation(_root.Opacity, 0, FadeOutDuration);
        fade.Completed += (_, _) =>
        {
            // A show that arrived during the fade keeps the window.
            if (!_lifecycle.IsVisible && !_lifecycle.IsClosed) Hide();
        };
        _root.BeginAnimation(OpacityProperty, fade);
        return true;
    }

    public void CloseSafely()
    {
        _guard.EnsureAccess();
        if (_lifecycle.Close()) Close();
    }
}
