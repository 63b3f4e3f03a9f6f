/*
 * Draws a transparent, click-through, topmost overlay on top of an owner window, holding a logo,
 * sponsor bar, clock, frame and an optional QR code panel. The constructor reruns Position
 * whenever the owner moves or resizes. ShowOverlay starts a one-second timer whose Tick rebuilds
 * the content only when the shown minute or the timed logo visibility has changed. Render clears
 * the grid and recreates every element from the selected screen template, so the setters store
 * their input and call Render. Placement math reads ActualWidth and ActualHeight, so it depends on
 * layout having run.
 */
using BelriNix.Application.Models;
using BelriNix.Player.Windows.Services;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Image = System.Windows.Controls.Image;

namespace BelriNix.Player.Windows.Templates;

public sealed class BrandOverlayWindow : Window
{
    private const string QrCaption = "Escaneie o QR Code e envie sua mensagem para o telão.";
    /// <summary>
    /// Kept so CloseSafely can unsubscribe from the same instance it subscribed to in the
    /// constructor.
    /// </summary>
    private readonly Window _owner;
    private LocalGeneralSettings _settings;
    private bool _sponsorActive;
    private string? _sponsorName;
    private bool _messageOverlayActive;
    /// <summary>
    /// Nullable so the value can be told apart before any Render has stored it. Tick compares
    /// against it to detect a timed logo switching on or off.
    /// </summary>
    private bool? _lastLogoVisible;
    private readonly Grid _root = new();
    private readonly DispatcherTimer _clockTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// The "HH:mm" text from the last Render. Tick compares against it so the clock panel is
    /// rebuilt once per minute rather than on every one-second tick.
    /// </summary>
    private string _lastClockMinute = "";
    public BrandOverlayWindow(Window owner, LocalGeneralSettings settings)
    {
        _owner = owner;
        _settings = settings;
        Owner = owner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        // With hit testing off and no activation or focus, clicks and keyboard input go to the
        // windows underneath, not to the overlay.
        IsHitTestVisible = false;
        Content = _root;
        _owner.LocationChanged += OnOwnerChanged;
        _owner.SizeChanged += OnOwnerChanged;
        _clockTimer.Tick += (_, _) => Tick();
        // Sizes drawn from ActualWidth and ActualHeight are only known after layout, so the overlay
        // redraws whenever its own size changes.
        SizeChanged += (_, _) => Render();
        // Position runs before the first Render so the window already has its bounds when content
        // is built.
        Position();
        Render();
    }
    public void ShowOverlay()
    {
        Position();
        Render();
        // Show is called only when the window is hidden, so repeated calls just reposition, redraw
        // and keep the timer running.
        if (!IsVisible) Show();
        _clockTimer.Start();
    }
    public void RefreshOutputBounds() => Position();
    public void UpdateSettings(LocalGeneralSettings settings)
    {
        // A new settings object can change the template, monitor profile or geometry inputs, so
        // both Position and Render follow.
        _settings = settings;
        Position();
        Render();
    }
    public void SetPlaybackState(bool sponsorActive, string? sponsorName)
    {
        _sponsorActive = sponsorActive;
        _sponsorName = sponsorName;
        Render();
    }
    public void SetMessageOverlayActive(bool active)
    {
        _messageOverlayActive = active;
        Render();
    }
    public void BringAboveSponsor()
    {
        WindowZOrder.ReassertTopmost(this);
    }
    public void CloseSafely()
    {
        // The timer stops first so no Tick can call Render while the window is closing.
        // Unsubscribing keeps later owner moves from repositioning a closed window.
        _clockTimer.Stop();
        _owner.LocationChanged -= OnOwnerChanged;
        _owner.SizeChanged -= OnOwnerChanged;
        // Close is skipped when the window was never loaded.
        if (IsLoaded) Close();
    }
    private void Position() => OutputOverlayGeometry.Apply(this, _owner, null);
    private void OnOwnerChanged(object? sender, EventArgs e) => Position();
    private void Tick()
    {
        var minute = DateTime.Now.ToString("HH:mm");
        // The inline default presentation mirrors the one in Render and CreateLogo, so the
        // visibility test behaves the same when no logo settings exist.
        var visible = ShouldShowLogo(_settings.LogoPresentation ?? new LogoPresentationSettings("complete", LogoPositionMode.TopRight, .85, .12, 18, 80, LogoMovementType.None, "Normal", "Automática", LogoEffectType.None, 4, "Sempre", 0, 0, true));
        // Render rebuilds every element and restarts its animations, so this check keeps the
        // one-second tick from restarting them needlessly.
        if (minute != _lastClockMinute || visible != _lastLogoVisible) Render();
    }
    private void Render()
    {
        // Both values are recorded here so the next Tick compares against what is actually on
        // screen.
        _lastClockMinute = DateTime.Now.ToString("HH:mm");
        _lastLogoVisible = ShouldShowLogo(_settings.LogoPresentation ?? new LogoPresentationSettings("complete", LogoPositionMode.TopRight, .85, .12, 18, 80, LogoMovementType.None, "Normal", "Automática", LogoEffectType.None, 4, "Sempre", 0, 0, true));
        // Content is rebuilt from scratch each time, so any element state, including running
        // animations, does not survive a Render.
        _root.Children.Clear();
        // An unknown or missing template name falls back to the first catalog entry.
        var template = ScreenTemplateCatalog.All.FirstOrDefault(x => x.Name == _settings.TemplateName) ?? ScreenTemplateCatalog.All[0];
        foreach (var element in template.Elements)
        {
            // OnlyNormal elements are skipped during sponsor playback and OnlySponsor elements
            // outside it. A logo can also be suppressed during sponsors by the
            // ShowLogoDuringSponsors setting.
            if (element.Visibility == TemplateVisibilityRule.OnlyNormal && _sponsorActive) continue;
            if (element.Visibility == TemplateVisibilityRule.OnlySponsor && !_sponsorActive) continue;
            if (element.Type == TemplateElementType.Logo && _sponsorActive && !_settings.ShowLogoDuringSponsors) continue;
            var created = Create(element);
            if (created != null) _root.Children.Add(created);
        }
        // The QR panel is added after the template elements, and later Grid children draw on top,
        // so it stays above them.
        var qrCode = CreateQrCode();
        if (qrCode != null) _root.Children.Add(qrCode);
    }
    private FrameworkElement? CreateQrCode()
    {
        // The QR panel is hidden while a message overlay is active.
        if (_messageOverlayActive)
            return null;
        var qr = _settings.QrCode;
        if (qr is not { Enabled: true } || string.IsNullOrWhiteSpace(qr.Url)) return null;
        var image = new Image
        {
            Source = QrCodeImageFactory.GetOrCreate(qr.Url, qr.Size),
            Width = qr.Size,
            Height = qr.Size,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true
        };
        var frame = new Border
        {
            Background = Brushes.White,
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(6),
            Child = image
        };
        var stack = new StackPanel();
        stack.Children.Add(frame);
        if (qr.ShowCaption && !string.IsNullOrWhiteSpace(qr.Caption))
        {
            var caption = new TextBlock
            {
                Text = qr.Caption,
                Foreground = Brush(qr.ForegroundColor, Colors.White),
                FontSize = 14,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = qr.Size + 20,
                Margin = new Thickness(0, 8, 0, 0)
            };
            stack.Children.Add(caption);
        }
        // OpacityPercent is on a 0 to 100 scale. For example, 80 gives an Opacity of 0.8.
        var root = new Border
        {
            Background = Brush(qr.BackgroundColor, Color.FromRgb(6, 24, 59)),
            CornerRadius = new CornerRadius(qr.CornerRadius),
            Padding = new Thickness(16),
            Opacity = qr.OpacityPercent / 100.0,
            Child = stack
        };
        // A positive Margin wins. Otherwise the larger side margin is used: Margin 0, MarginRight
        // 30 and MarginBottom 20 give 30.
        var globalMargin = qr.Margin > 0 ? qr.Margin : Math.Max(qr.MarginRight, qr.MarginBottom);
        // The estimated size adds the 10 frame padding and 16 outer padding on both sides, 52 in
        // all. Height reserves 58 more whenever ShowCaption is set, even if the caption text is
        // blank. Size 200 gives about 252 by 310.
        ApplyPlacement(
            root,
            qr.Position,
            qr.PositionX,
            qr.PositionY,
            qr.Size + 52,
            qr.Size + (qr.ShowCaption ? 110 : 52),
            globalMargin);
        return root;
    }
    /// <summary>
    /// Element types not matched here give null, and Render skips them.
    /// </summary>
    private FrameworkElement? Create(TemplateElementDefinition element) => element.Type switch
    {
        TemplateElementType.Logo => CreateLogo(ParsePlacement()),
        TemplateElementType.SponsorBar => new Border { Height = 72, Background = new SolidColorBrush(Color.FromArgb(220, 6, 24, 59)), VerticalAlignment = VerticalAlignment.Bottom, Child = new TextBlock { Text = _sponsorActive ? _sponsorName ?? "Patrocinador" : "NORROVIO PLAYER", Foreground = Brushes.White, FontSize = 28, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(32, 0, 32, 0) } },
        TemplateElementType.ClockPanel => new Border { Background = new SolidColorBrush(Color.FromArgb(190, 6, 24, 59)), CornerRadius = new CornerRadius(8), Padding = new Thickness(15, 8, 15, 8), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(24, 24, 24, 88), Child = new TextBlock { Text = DateTime.Now.ToString("HH:mm"), Foreground = Brushes.White, FontSize = 26 } },
        TemplateElementType.Frame => new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(239, 46, 58)), BorderThickness = new Thickness(8), Margin = new Thickness(18) },
        _ => null
    };
    /// <summary>
    /// The placement argument is not read. Position comes from the logo presentation settings
    /// instead.
    /// </summary>
    private FrameworkElement? CreateLogo(TemplatePlacement placement)
    {
        var presentation = _settings.LogoPresentation ?? new("complete", LogoPositionMode.TopRight, .85, .12, 18, 80, LogoMovementType.None, "Normal", "Automática", LogoEffectType.None, 4, "Sempre", 0, 0, true);
        if (!presentation.IsEnabled || !ShouldShowLogo(presentation)) return null;
        // The LogoId picks a bundled image. It is used only when the configured LogoPath is blank
        // or points to no existing file. If neither file exists, no logo is drawn.
        var resourceName = presentation.LogoId switch { "symbol" => "norrovio-player-icon-source.png", "light" => "norrovio-player-logo.png", "dark" => "norrovio-player-logo.png", "reduced" => "norrovio-player-icon-source.png", _ => "norrovio-player-logo.png" };
        var path = _settings.LogoPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) path = Path.Combine(AppContext.BaseDirectory, "Assets", "branding", resourceName);
        if (!File.Exists(path)) return null;
        var bitmap = new System.Windows.Media.Imaging.BitmapImage(new Uri(path));
        // The width is a percentage of the overlay width, with a 70 pixel floor. For example, 1920
        // wide at 10 percent gives 192, while before layout ActualWidth is 0 and the floor gives
        // 70.
        var width = Math.Max(70, ActualWidth * presentation.SizePercent / 100);
        // Height keeps the bitmap aspect ratio, so a 400 by 100 image at width 192 gives 48. A
        // zero pixel width falls back to a square.
        var height = bitmap.PixelWidth > 0 ? width * bitmap.PixelHeight / bitmap.PixelWidth : width;
        var safe = SafeMargin();
        var image = new Image
        {
            Source = bitmap,
            Width = width,
            Stretch = Stretch.Uniform,
            Opacity = presentation.OpacityPercent / 100.0,
            Margin = new Thickness(safe),
            RenderTransformOrigin = new Point(0.5, 0.5)
        };
        if (presentation.PositionMode == LogoPositionMode.Custom)
        {
            image.HorizontalAlignment = HorizontalAlignment.Left;
            image.VerticalAlignment = VerticalAlignment.Top;
            // PositionX and PositionY act as fractions of the free space inside the safe margins.
            // At 1920 wide, safe 54 and width 192, the free width is 1620, so X 0.5 puts the left
            // edge at 54 + 810 = 864.
            image.Margin = new Thickness(
                safe + Math.Max(0, ActualWidth - 2 * safe - width) * presentation.PositionX,
                safe + Math.Max(0, ActualHeight - 2 * safe - height) * presentation.PositionY,
                0,
                0);
        }
        else
        {
            // Preset modes rely on alignment plus the uniform safe margin set above. Any mode not
            // named as left or center aligns right, and any mode not bottom or center aligns top.
            image.HorizontalAlignment = presentation.PositionMode is LogoPositionMode.TopLeft or LogoPositionMode.BottomLeft ? HorizontalAlignment.Left :
                presentation.PositionMode is LogoPositionMode.TopCenter or LogoPositionMode.BottomCenter or LogoPositionMode.Center ? HorizontalAlignment.Center : HorizontalAlignment.Right;
            image.VerticalAlignment = presentation.PositionMode is LogoPositionMode.BottomLeft or LogoPositionMode.BottomRight or LogoPositionMode.BottomCenter ? VerticalAlignment.Bottom :
                presentation.PositionMode == LogoPositionMode.Center ? VerticalAlignment.Center : VerticalAlignment.Top;
        }
        ApplyAnimation(image, presentation);
        return image;
    }
    /// <summary>
    /// The safe margin is a percentage of the shorter overlay side, taken from the current
    /// monitor's profile, or 5 percent when there is none. At 1920 by 1080 with the default, that
    /// is 1080 * 5 / 100 = 54.
    /// </summary>
    private double SafeMargin() { MonitorDisplayProfile? profile = null; if (_settings.MonitorProfiles != null) _settings.MonitorProfiles.TryGetValue(_settings.MonitorDeviceName, out profile); return Math.Max(0, Math.Min(ActualWidth, ActualHeight) * (profile?.SafeAreaPercent ?? 5) / 100); }
    private static bool ShouldShowLogo(LogoPresentationSettings p)
    {
        if (!p.IsEnabled) return false;
        // Only the timed mode "Temporizada" can hide an enabled logo. Non-positive duration or
        // interval falls back to always visible.
        if (p.VisibilityMode != "Temporizada") return true;
        if (p.DisplayDurationSeconds <= 0 || p.RepeatIntervalSeconds <= 0) return true;
        // Visibility follows the wall clock rather than the time shown, so every instance agrees.
        // With interval 60 and duration 15, the logo shows during seconds 0 to 14 of each
        // 60-second window.
        var cycle = DateTimeOffset.UtcNow.ToUnixTimeSeconds() % p.RepeatIntervalSeconds;
        return cycle < p.DisplayDurationSeconds;
    }
    private static void ApplyAnimation(Image image, LogoPresentationSettings p)
    {
        // duration is an int, so the halving below truncates: 5 gives 2, 3 gives 1 and 8 gives 4
        // seconds.
        var duration = p.MovementSpeed == "Lenta" ? 8 : p.MovementSpeed == "Rápida" ? 3 : 5;
        // A direction of -1 swaps the start and end of the horizontal and vertical sweeps.
        var direction = p.MovementDirection is "Direita para esquerda" or "Baixo para cima" ? -1.0 : 1.0;
        var transforms = new TransformGroup();
        var move = new TranslateTransform();
        var scale = new ScaleTransform(1, 1);
        var rotate = new RotateTransform();
        transforms.Children.Add(scale);
        transforms.Children.Add(rotate);
        // The translation is applied last, so movement is not scaled or rotated. Scale and
        // rotation pivot on the image center set by RenderTransformOrigin.
        transforms.Children.Add(move);
        image.RenderTransform = transforms;
        // Opacity animations are started in sequence on the same property. A later BeginAnimation
        // replaces an earlier one, so Blink or Flash overrides Pulse, which overrides Fade.
        if (p.MovementType == LogoMovementType.Fade || p.EffectType == LogoEffectType.Fade)
            image.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, image.Opacity, TimeSpan.FromSeconds(Math.Min(2, duration / 2))));
        if (p.EffectType == LogoEffectType.Pulse)
            image.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(image.Opacity, 0, TimeSpan.FromSeconds(Math.Max(2, p.EffectIntervalSeconds))) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        if (p.MovementType == LogoMovementType.Zoom || p.EffectType == LogoEffectType.Zoom)
        {
            // The shared animation scales both axes together between 94 and 106 percent, so the
            // logo breathes without distortion.
            var zoom = new DoubleAnimation(.94, 1.06, TimeSpan.FromSeconds(duration / 2)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, zoom);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, zoom);
        }
        if (p.MovementType == LogoMovementType.Blink || p.EffectType is LogoEffectType.Blink or LogoEffectType.Flash)
            image.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(Math.Max(.2, image.Opacity * .45), image.Opacity, TimeSpan.FromSeconds(Math.Max(2, p.EffectIntervalSeconds))) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        // HorizontalLoop does not reverse, so it jumps back to the start each cycle.
        // HorizontalBounce reverses smoothly.
        if (p.MovementType is LogoMovementType.HorizontalLoop or LogoMovementType.HorizontalBounce)
            move.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-300 * direction, 300 * direction, TimeSpan.FromSeconds(duration)) { AutoReverse = p.MovementType != LogoMovementType.HorizontalLoop, RepeatBehavior = RepeatBehavior.Forever });
        if (p.MovementType == LogoMovementType.VerticalSweep)
            move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-180 * direction, 180 * direction, TimeSpan.FromSeconds(duration)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        // VerticalSweep, Float and Bounce all animate the Y offset. If more than one applied, the
        // last one started would win.
        if (p.MovementType == LogoMovementType.Float)
            move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-12, 12, TimeSpan.FromSeconds(duration / 2)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        if (p.MovementType == LogoMovementType.Bounce)
        {
            // Truncating division gives 1 second for speeds 5 and 3 and 2 seconds for 8. The
            // 1-second floor keeps the bounce from getting a zero length.
            var bounce = new DoubleAnimation(0, -35, TimeSpan.FromSeconds(Math.Max(1, duration / 3))) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
            bounce.EasingFunction = new BounceEase { Bounces = 2, Bounciness = 2, EasingMode = EasingMode.EaseOut };
            move.BeginAnimation(TranslateTransform.YProperty, bounce);
        }
        if (p.EffectType is LogoEffectType.Shake or LogoEffectType.Celebrate)
            rotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(p.EffectType == LogoEffectType.Shake ? -4 : -7, p.EffectType == LogoEffectType.Shake ? 4 : 7, TimeSpan.FromSeconds(Math.Max(2, p.EffectIntervalSeconds))) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        if (p.EffectType == LogoEffectType.Glow)
            image.Effect = new DropShadowEffect { Color = Colors.White, BlurRadius = 18, ShadowDepth = 0, Opacity = .7 };
    }
    /// <summary>
    /// Maps the Portuguese placement labels to template placements. Any other value, including a
    /// missing one, gives TopRight.
    /// </summary>
    private TemplatePlacement ParsePlacement() => _settings.LogoPlacement switch
    {
        "Superior esquerdo" => TemplatePlacement.TopLeft,
        "Inferior esquerdo" => TemplatePlacement.BottomLeft,
        "Inferior direito" => TemplatePlacement.BottomRight,
        _ => TemplatePlacement.TopRight
    };
    private void ApplyPlacement(FrameworkElement element, string position, double x, double y, double estimatedWidth, double estimatedHeight, double margin)
    {
        // Portuguese labels are converted to English keys. Unmatched values pass through
        // unchanged, so English keys work too; anything else ends up top right.
        var mapped = position switch
        {
            "Superior esquerdo" => "TopLeft",
            "Superior direito" => "TopRight",
            "Inferior esquerdo" => "BottomLeft",
            "Inferior direito" => "BottomRight",
            "Centro superior" => "TopCenter",
            "Centro inferior" => "BottomCenter",
            "Centro da tela" => "Center",
            "Posição personalizada" => "Custom",
            _ => position
        };
        if (mapped == "Custom")
        {
            element.HorizontalAlignment = HorizontalAlignment.Left;
            element.VerticalAlignment = VerticalAlignment.Top;
            // Same free-space math as the custom logo, using the estimated panel size. Negative
            // free space is clamped to 0, so an oversized panel pins to the margin corner.
            element.Margin = new Thickness(
                margin + Math.Max(0, ActualWidth - 2 * margin - estimatedWidth) * x,
                margin + Math.Max(0, ActualHeight - 2 * margin - estimatedHeight) * y,
                0,
                0);
            return;
        }
        element.HorizontalAlignment = mapped is "TopLeft" or "BottomLeft" ? HorizontalAlignment.Left :
            mapped is "TopCenter" or "BottomCenter" or "Center" ? HorizontalAlignment.Center : HorizontalAlignment.Right;
        element.VerticalAlignment = mapped is "BottomLeft" or "BottomRight" or "BottomCenter" ? VerticalAlignment.Bottom :
            mapped == "Center" ? VerticalAlignment.Center : VerticalAlignment.Top;
        element.Margin = new Thickness(margin);
    }
    private static Brush Brush(string value, Color fallback)
    {
        // Malformed or unsupported color strings fall back to the given color rather than failing
        // the render.
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)); }
        catch (FormatException) { return new SolidColorBrush(fallback); }
        catch (NotSupportedException) { return new SolidColorBrush(fallback); }
    }
}
