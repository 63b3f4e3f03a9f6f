using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace BelriNix.Player.Windows;

/// <summary>
/// Mirrors the screen for the operator: once a second it copies the screen's output area from the
/// desktop, overlays included, so it shows exactly what the audience sees.
/// </summary>
public sealed class ScreenMirrorWindow : Window
{
    private readonly Func<MainWindow?> _screen;
    private readonly Image _frame = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock _status = new() { Foreground = Brushes.White, FontSize = 24, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public ScreenMirrorWindow(Func<MainWindow?> screen)
    {
        _screen = screen;
        Title = "Espelho do telão";
        Width = 960;
        Height = 580;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(6, 24, 59));
        var root = new Grid();
        root.Children.Add(_frame);
        root.Children.Add(_status);
        Content = root;
        _timer.Tick += (_, _) => Refresh();
        Loaded += (_, _) => { Refresh(); _timer.Start(); };
        Closed += (_, _) => _timer.Stop();
    }

    private void Refresh()
    {
        // The screen is read through the delegate each time, so a closed screen shows as stopped.
        var png = _screen() is { IsLoaded: true } screen ? CapturePng(screen, 960, 540) : null;
        _status.Text = png is null ? "Telão parado" : "";
        if (png is null)
        {
            _frame.Source = null;
            return;
        }
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        image.Freeze();
        _frame.Source = image;
    }

    /// <summary>
    /// The screen's output area as a PNG of the given size, copied from the desktop so the native
    /// video surfaces and the layered overlays are included; null when the screen has no area yet
    /// or the copy fails.
    /// </summary>
    public static byte[]? CapturePng(MainWindow screen, int width, int height)
    {
        if (width <= 0 || height <= 0 || PresentationSource.FromVisual(screen)?.CompositionTarget is not { } target) return null;
        var bounds = screen.GetOutputWindowBounds();
        var topLeft = target.TransformToDevice.Transform(bounds.TopLeft);
        var bottomRight = target.TransformToDevice.Transform(bounds.BottomRight);
        var area = System.Drawing.Rectangle.FromLTRB((int)topLeft.X, (int)topLeft.Y, (int)bottomRight.X, (int)bottomRight.Y);
        if (area.Width <= 0 || area.Height <= 0) return null;
        try
        {
            using var frame = new System.Drawing.Bitmap(area.Width, area.Height);
            using (var graphics = System.Drawing.Graphics.FromImage(frame))
                graphics.CopyFromScreen(area.Left, area.Top, 0, 0, area.Size, System.Drawing.CopyPixelOperation.SourceCopy | System.Drawing.CopyPixelOperation.CaptureBlt);
            using var scaled = new System.Drawing.Bitmap(frame, width, height);
            using var stream = new MemoryStream();
            scaled.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            return stream.ToArray();
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or ExternalException or ArgumentException)
        {
            Trace.TraceWarning("SCREEN_CAPTURE_FAILED: {0}", exception.GetType().Name);
            return null;
        }
    }
}
