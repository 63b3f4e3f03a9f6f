/*
 * Shows a borderless, transparent, click-through, topmost window over the owner's output area,
 * containing a card with a photo, text or both, styled and placed from the message's presentation
 * settings. The constructor sizes the window through OutputOverlayGeometry, builds the card and
 * sets up the entrance animation. DisplayAsync then shows the window, waits, runs the exit
 * animation and closes it. OutputOverlayGeometry maps the owner's output rectangle to the overlay
 * rectangle through fractional viewport settings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BelriNix.Application.Models;

namespace BelriNix.Player.Windows.Templates;

public sealed class SpecialMessageOverlayWindow : Window
{
    /// <summary>
    /// Captured at construction because DisplayAsync needs it later to pick both the exit effect
    /// and how long to wait before closing.
    /// </summary>
    private readonly string _exitAnimation;
    /// <summary>
    /// The card built by BuildContent. Zoom and slide transforms go on this element, while the
    /// fades are applied to the window's own opacity.
    /// </summary>
    private readonly FrameworkElement _animatedContent;

    public SpecialMessageOverlayWindow(
        Window owner,
        SpecialScreenMessage message,
        string logoPath)
    {
        Owner = owner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        IsHitTestVisible = false;
        // Must run before BuildContent, because card width, photo limits and placement all read
        // the Width and Height set here.
        OutputOverlayGeometry.Apply(this, owner);

        var presentation = message.EffectivePresentation;
        _exitAnimation = presentation.ExitAnimation;
        var root = new Grid { ClipToBounds = true };
        _animatedContent = BuildContent(message, presentation);
        root.Children.Add(_animatedContent);
        Content = root;
        // Sets the starting opacity and transform before DisplayAsync calls Show.
        ApplyEntrance(presentation.EntranceAnimation);
    }

    /// <summary>
    /// Close sits in finally, so the window closes whether the wait completes or the token cancels
    /// it. On cancellation the exception still propagates after the close.
    /// </summary>
    public async Task DisplayAsync(int seconds, CancellationToken token)
    {
        Show();
        try
        {
            // If the token cancels during this delay, the exit animation is skipped and the window
            // closes at once.
            await Task.Delay(TimeSpan.FromSeconds(seconds), token);
            ApplyExit(_exitAnimation);
            // The 450 ms wait outlasts the 420 ms exit animations. An instant exit only needs a
            // brief 20 ms pause before closing.
            await Task.Delay(_exitAnimation == "Instantânea" ? 20 : 450, token);
        }
        finally
        {
            Close();
        }
    }

    private FrameworkElement BuildContent(
        SpecialScreenMessage message,
        MessagePresentationSettings presentation)
    {
        // A photo counts only if the path is non-blank and the file exists. Text counts if it is
        // non-blank.
        bool hasPhoto = !string.IsNullOrWhiteSpace(message.PhotoPath) && File.Exists(message.PhotoPath);
        bool hasText = !string.IsNullOrWhiteSpace(message.FinalMessage);
        var background = ParseColor(presentation.BackgroundColor, Color.FromRgb(6, 24, 59));
        // The "Transparente" style caps opacity at 45 percent. A setting of 80 becomes 45, and 30
        // stays 30.
        int backgroundOpacity = presentation.Style == "Transparente"
            ? Math.Min(45, presentation.BackgroundOpacityPercent)
            : presentation.BackgroundOpacityPercent;
        // Converts a percentage to an alpha byte: 45 × 2.55 = 114.75, which rounds to 115, and 100
        // gives 255.
        background.A = (byte)Math.Round(backgroundOpacity * 2.55);
        var accent = ParseColor(presentation.AccentColor, Color.FromRgb(239, 46, 58));
        var textColor = ParseColor(presentation.TextColor, Colors.White);
        // Example: a 1920-wide window at 40 percent gives 768. A 400-wide window at 40 percent
        // gives 160, which is raised to 220.
        double cardWidth = Math.Max(220d, Width * presentation.WidthPercent / 100d);
        FrameworkElement card;
        if (hasPhoto && hasText)
        {
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            stack.Children.Add(CreatePhoto(
                message.PhotoPath!,
                presentation.PhotoSizePercent,
                cardWidth));
            stack.Children.Add(CreateText(
                message.FinalMessage!,
                presentation.MessageSizePercent,
                textColor,
                new Thickness(0, 18, 0, 0)));
            card = CreateCard(stack, cardWidth, presentation, background, accent);
            // The estimated height is a fixed guess: 62 percent of the window for photo plus text
            // and 28 percent for text alone. It only affects custom positioning.
            ApplyPosition(
                card,
                presentation.PositionMode,
                presentation.PositionX,
                presentation.PositionY,
                cardWidth,
                Height * 0.62);
        }
        else if (hasText)
        {
            card = CreateCard(
                CreateText(
                    message.FinalMessage!,
                    presentation.MessageSizePercent,
                    textColor,
                    new Thickness(0)),
                cardWidth,
                presentation,
                background,
                accent);
            ApplyPosition(
                card,
                presentation.PositionMode,
                presentation.PositionX,
                presentation.PositionY,
                cardWidth,
                Height * 0.28);
        }
        else
        {
            // This branch covers every case without text. It uses the photo-specific position
            // settings and estimates height from the photo size percentage.
            card = CreateCard(
                CreatePhoto(message.PhotoPath!, presentation.PhotoSizePercent, cardWidth),
                cardWidth,
                presentation,
                background,
                accent);
            ApplyPosition(
                card,
                presentation.PhotoPositionMode,
                presentation.PhotoPositionX,
                presentation.PhotoPositionY,
                cardWidth,
                Height * presentation.PhotoSizePercent / 100d);
        }
        return card;
    }

    /// <summary>
    /// The photo is capped by the card width and by sizePercent of the window in each dimension.
    /// Uniform stretch keeps its aspect ratio. For example, 1920×1080 at 50 percent gives limits of
    /// 960×540, with the width further capped by the card.
    /// </summary>
    private Image CreatePhoto(string path, int sizePercent, double cardWidth) => new()
    {
        Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(path)),
        MaxWidth = Math.Min(cardWidth, Width * sizePercent / 100d),
        MaxHeight = Height * sizePercent / 100d,
        Stretch = System.Windows.Media.Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Center
    };

    /// <summary>
    /// Font size scales from a base of 38: 100 percent gives 38, and 150 percent gives 57.
    /// </summary>
    private static TextBlock CreateText(
        string text,
        int sizePercent,
        Color color,
        Thickness margin) => new()
        {
            Text = text,
            Foreground = new SolidColorBrush(color),
            FontSize = 38 * sizePercent / 100d,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = margin
        };

    /// <summary>
    /// Border thickness depends on style: "Destaque" gives 4, "Discreto" gives 1, and any other
    /// style gives 2.
    /// </summary>
    private static Border CreateCard(
        FrameworkElement child,
        double width,
        MessagePresentationSettings settings,
        Color background,
        Color accent) => new()
        {
            Width = width,
            Background = new SolidColorBrush(background),
            BorderBrush = new SolidColorBrush(accent),
            BorderThickness = new Thickness(settings.Style == "Destaque" ? 4 : settings.Style == "Discreto" ? 1 : 2),
            CornerRadius = new CornerRadius(settings.CornerRadius),
            Padding = new Thickness(settings.Padding),
            Child = child
        };

    private void ApplyPosition(
        FrameworkElement element,
        string mode,
        double x,
        double y,
        double estimatedWidth,
        double estimatedHeight)
    {
        // The edge margin is 3 percent of the smaller window side, but never below 24. A 1080-high
        // window gives 32.4, and a 600-high one gives 24.
        double margin = Math.Max(24, Math.Min(Width, Height) * .03);
        // In custom mode, x and y are fractions of the free space left after margins and the
        // estimated card size. For example, Width 1920, margin 32.4 and card 768 leave 1087.2
        // free, so x = 0.5 gives a left margin of 32.4 + 543.6 = 576. Free space is clamped at 0
        // when the card is larger.
        if (mode == "Posição personalizada")
        {
            element.HorizontalAlignment = HorizontalAlignment.Left;
            element.VerticalAlignment = VerticalAlignment.Top;
            element.Margin = new Thickness(
                margin + Math.Max(0, Width - margin * 2 - estimatedWidth) * x,
                margin + Math.Max(0, Height - margin * 2 - estimatedHeight) * y,
                0,
                0);
            return;
        }
        (element.HorizontalAlignment, element.VerticalAlignment) = mode switch
        {
            "Superior esquerdo" => (HorizontalAlignment.Left, VerticalAlignment.Top),
            "Superior direito" => (HorizontalAlignment.Right, VerticalAlignment.Top),
            "Inferior esquerdo" => (HorizontalAlignment.Left, VerticalAlignment.Bottom),
            "Inferior direito" => (HorizontalAlignment.Right, VerticalAlignment.Bottom),
            "Centro superior" => (HorizontalAlignment.Center, VerticalAlignment.Top),
            "Centro inferior" => (HorizontalAlignment.Center, VerticalAlignment.Bottom),
            _ => (HorizontalAlignment.Center, VerticalAlignment.Center)
        };
        // Named corners and edges set the alignment, and any unrecognized mode falls back to
        // centred. A uniform margin keeps the card away from the window edges.
        element.Margin = new Thickness(margin);
    }

    /// <summary>
    /// "Instantânea" shows the window fully at once. Any other name fades the window from 0 to 1
    /// over 420 ms, and only "Zoom" and the two slide names also move the card.
    /// </summary>
    private void ApplyEntrance(string animation)
    {
        if (animation == "Instantânea")
        {
            Opacity = 1;
            return;
        }
        Opacity = 0;
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(420)));
        if (animation == "Zoom")
        {
            var scale = new System.Windows.Media.ScaleTransform(.82, .82);
            // Centring the origin makes the zoom grow from the card's middle rather than its
            // top-left corner.
            _animatedContent.RenderTransformOrigin = new Point(.5, .5);
            _animatedContent.RenderTransform = scale;
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
                new DoubleAnimation(.82, 1, TimeSpan.FromMilliseconds(420)));
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
                new DoubleAnimation(.82, 1, TimeSpan.FromMilliseconds(420)));
        }
        else if (animation is "Deslizar de baixo" or "Deslizar da esquerda")
        {
            // Sliding from below starts 80 px down, and sliding from the left starts 100 px left.
            // Both axes then animate from the transform's starting values to 0, so the unused axis
            // stays at 0.
            var translate = animation == "Deslizar de baixo"
                ? new System.Windows.Media.TranslateTransform(0, 80)
                : new System.Windows.Media.TranslateTransform(-100, 0);
            _animatedContent.RenderTransform = translate;
            translate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                new DoubleAnimation(translate.X, 0, TimeSpan.FromMilliseconds(420)));
            translate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new DoubleAnimation(translate.Y, 0, TimeSpan.FromMilliseconds(420)));
        }
    }

    /// <summary>
    /// Mirrors the entrance. The exit name comes from separate settings and may differ from the
    /// entrance, so an existing transform of the right kind is reused and otherwise a new identity
    /// transform is created.
    /// </summary>
    private void ApplyExit(string animation)
    {
        if (animation == "Instantânea")
        {
            Opacity = 0;
            return;
        }
        // Starting from the current Opacity means an entrance fade that is still running does not
        // jump before fading out.
        BeginAnimation(OpacityProperty, new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(420)));
        if (animation == "Zoom")
        {
            var scale = _animatedContent.RenderTransform as System.Windows.Media.ScaleTransform
                ?? new System.Windows.Media.ScaleTransform(1, 1);
            _animatedContent.RenderTransformOrigin = new Point(.5, .5);
            _animatedContent.RenderTransform = scale;
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
                new DoubleAnimation(scale.ScaleX, .82, TimeSpan.FromMilliseconds(420)));
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
                new DoubleAnimation(scale.ScaleY, .82, TimeSpan.FromMilliseconds(420)));
        }
        else if (animation is "Deslizar de baixo" or "Deslizar da esquerda")
        {
            // If the entrance used a different effect, this new transform starts at 0,0, so the
            // card slides out from its resting place.
            var translate = _animatedContent.RenderTransform as System.Windows.Media.TranslateTransform
                ?? new System.Windows.Media.TranslateTransform();
            _animatedContent.RenderTransform = translate;
            // Sliding from the left exits to −100 on X, and sliding from below exits to 80 on Y.
            // The other axis returns to 0.
            translate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                new DoubleAnimation(translate.X, animation == "Deslizar da esquerda" ? -100 : 0,
                    TimeSpan.FromMilliseconds(420)));
            translate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new DoubleAnimation(translate.Y, animation == "Deslizar de baixo" ? 80 : 0,
                    TimeSpan.FromMilliseconds(420)));
        }
    }

    /// <summary>
    /// Accepts any string WPF's ColorConverter understands, such as color names or hex values.
    /// Unparseable strings fall back to the supplied default color.
    /// </summary>
    private static Color ParseColor(string value, Color fallback)
    {
        try { return (Color)ColorConverter.ConvertFromString(value); }
        catch (FormatException) { return fallback; }
        catch (NotSupportedException) { return fallback; }
    }
}

internal static class OutputOverlayGeometry
{
    /// <summary>
    /// Viewport values are fractions of the output rectangle. For example, output (100, 0, 1920,
    /// 1080) with ViewportX 0.5 and ViewportWidth 0.5 gives Left 1060 and Width 960. Settings are
    /// validated first, and an output with zero or negative size throws.
    /// </summary>
    public static Rect Calculate(Rect output, TemplateWindowSettings settings)
    {
        settings.Validate();
        if (output.Width <= 0 || output.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(output));
        return new Rect(
            output.Left + output.Width * settings.ViewportX,
            output.Top + output.Height * settings.ViewportY,
            output.Width * settings.ViewportWidth,
            output.Height * settings.ViewportHeight);
    }

    public static void Apply(
        Window overlay,
        Window owner,
        TemplateWindowSettings? settings = null)
    {
        // A MainWindow owner supplies its output window bounds. Any other owner uses its own
        // position and actual size, falling back to Width and Height before layout has measured
        // it.
        var ownerWindow = owner as MainWindow;
        var bounds = ownerWindow is not null
            ? ownerWindow.GetOutputWindowBounds()
            : new Rect(
                owner.Left,
                owner.Top,
                owner.ActualWidth > 0 ? owner.ActualWidth : owner.Width,
                owner.ActualHeight > 0 ? owner.ActualHeight : owner.Height);
        // With no settings given, TemplateWindowSettings.Default decides the viewport.
        bounds = Calculate(bounds, settings ?? TemplateWindowSettings.Default);
        overlay.Left = bounds.Left;
        overlay.Top = bounds.Top;
        overlay.Width = bounds.Width;
        overlay.Height = bounds.Height;
    }
}
