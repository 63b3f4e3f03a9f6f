/*
 * Each theory has a valid row, and its other rows each break a single rule. AssertValidation
 * expects any ArgumentException for the invalid rows and no exception for the valid ones.
 */
using BelriNix.Application.Models;

namespace BelriNix.Tests.Application;

/// <summary>
/// The Validate rules of the settings records the admin screens save.
/// </summary>
public sealed class ScreenSettingsValidationTests
{
    /// <summary>
    /// The extension's case is ignored, so PNG passes. WebM with 300 seconds passes, which puts the
    /// top of the range at 300. A blank name, 2 seconds, gif and a horizontal viewport of 0.5 each
    /// fail.
    /// </summary>
    [Theory]
    [InlineData("Promo", "promo.PNG", 7, 0.203125, true)]
    [InlineData("Promo", "promo.webm", 300, 0, true)]
    [InlineData(" ", "promo.png", 7, 0.203125, false)]
    [InlineData("Promo", "promo.png", 2, 0.203125, false)]
    [InlineData("Promo", "promo.gif", 7, 0.203125, false)]
    [InlineData("Promo", "promo.png", 7, 0.5, false)]
    public void Template_needs_a_name_a_3_to_300_second_display_a_known_format_and_an_area_inside_the_screen(
        string name, string path, int displaySeconds, double viewportX, bool valid)
    {
        var template = new LocalTemplateItem(Guid.NewGuid(), name, path, displaySeconds, 0, true, 0, ViewportX: viewportX);

        AssertValidation(valid, () => template.Validate());
    }

    /// <summary>
    /// Colours take six or eight hex digits after #, but not three. Size one above MaxSize fails, a
    /// position of 1.1 fails, and opacity 10 passes where 9 fails.
    /// </summary>
    [Theory]
    [InlineData(QrCodeSettings.MinSize, 1, 10, "#06183BFF", true)]
    [InlineData(QrCodeSettings.MaxSize + 1, 0.5, 100, "#06183B", false)]
    [InlineData(180, 1.1, 100, "#06183B", false)]
    [InlineData(180, 0.5, 9, "#06183B", false)]
    [InlineData(180, 0.5, 100, "#FFF", false)]
    public void QrCode_needs_size_position_opacity_and_colours_in_range(int size, double positionX, int opacity, string background, bool valid)
    {
        var settings = new QrCodeSettings() with { Size = size, PositionX = positionX, OpacityPercent = opacity, BackgroundColor = background };

        AssertValidation(valid, () => settings.Validate());
    }

    /// <summary>
    /// Width 95 passes and 96 fails, and 60 seconds passes where 4 fails. Style and animation must
    /// match a known name exactly, including case, and a colour without # fails.
    /// </summary>
    [Theory]
    [InlineData(95, 60, "Destaque", "Zoom", "#CC06183B", true)]
    [InlineData(96, 12, "Elegante", "Fade", "#06183B", false)]
    [InlineData(70, 4, "Elegante", "Fade", "#06183B", false)]
    [InlineData(70, 12, "elegante", "Fade", "#06183B", false)]
    [InlineData(70, 12, "Elegante", "Girar", "#06183B", false)]
    [InlineData(70, 12, "Elegante", "Fade", "06183B", false)]
    public void Message_presentation_needs_width_duration_style_animation_and_colours_it_knows(
        double widthPercent, int durationSeconds, string style, string animation, string background, bool valid)
    {
        var settings = new MessagePresentationSettings(WidthPercent: widthPercent, DurationSeconds: durationSeconds,
            Style: style, ExitAnimation: animation, BackgroundColor: background);

        AssertValidation(valid, () => settings.Validate());
    }

    private static void AssertValidation(bool valid, Action validate)
    {
        // Valid rows call validate directly, so any exception at all fails the test.
        if (valid) validate();
        else Assert.ThrowsAny<ArgumentException>(validate);
    }
}
