/*
 * Holds the placement, size, timing, style and colours of an on-screen message and its photo as an
 * immutable record whose defaults all pass Validate. Validate checks numeric ranges first, then
 * style and animation names against the fixed lists, then the three colours. It throws at the
 * first failure and otherwise returns the same instance, so a call can be chained onto
 * construction.
 */
using System.Linq;

namespace BelriNix.Application.Models;

/// <summary>
/// Position fields are fractions from 0 to 1, while width and the size fields are percentages.
/// </summary>
public sealed record MessagePresentationSettings(
    string PositionMode = "Centro da tela",
    double PositionX = 0.15,
    double PositionY = 0.35,
    double WidthPercent = 70,
    string PhotoPositionMode = "Centro da tela",
    double PhotoPositionX = 0.3,
    double PhotoPositionY = 0.2,
    int PhotoSizePercent = 40,
    int MessageSizePercent = 100,
    int DurationSeconds = 12,
    string Style = "Elegante",
    string EntranceAnimation = "Fade",
    string ExitAnimation = "Fade",
    string BackgroundColor = "#06183B",
    string TextColor = "#FFFFFF",
    string AccentColor = "#EF2E3A",
    int BackgroundOpacityPercent = 88,
    int CornerRadius = 18,
    int Padding = 24)
{
    /// <summary>The default position label of a message and its photo.</summary>
    public const string CenterPosition = "Centro da tela";

    /// <summary>
    /// Validate matches Style and both animations ordinally, so case must match exactly; for
    /// example "elegante" is rejected.
    /// </summary>
    public static IReadOnlyList<string> Styles { get; } =
        ["Elegante", "Discreto", "Destaque", "Transparente"];

    public static IReadOnlyList<string> Animations { get; } =
        ["Fade", "Deslizar de baixo", "Deslizar da esquerda", "Zoom", "Instantânea"];

    public MessagePresentationSettings Validate()
    {
        // Bounds are inclusive, and any of the four coordinates outside 0 to 1 is reported under
        // the PositionX name.
        if (PositionX is < 0 or > 1 || PositionY is < 0 or > 1 ||
            PhotoPositionX is < 0 or > 1 || PhotoPositionY is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(PositionX), "As posições da mensagem devem ficar entre 0% e 100%.");
        }

        if (WidthPercent is < 20 or > 95)
        {
            throw new ArgumentOutOfRangeException(nameof(WidthPercent));
        }

        if (PhotoSizePercent is < 15 or > 70)
        {
            throw new ArgumentOutOfRangeException(nameof(PhotoSizePercent));
        }

        if (MessageSizePercent is < 50 or > 200)
        {
            throw new ArgumentOutOfRangeException(nameof(MessageSizePercent));
        }

        if (DurationSeconds is < 5 or > 60)
        {
            throw new ArgumentOutOfRangeException(nameof(DurationSeconds));
        }

        // These three fields share one exception carrying the BackgroundOpacityPercent name,
        // whichever is out of range.
        if (BackgroundOpacityPercent is < 0 or > 100 ||
            CornerRadius is < 0 or > 80 ||
            Padding is < 0 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(BackgroundOpacityPercent));
        }

        if (!Styles.Contains(Style, StringComparer.Ordinal))
        {
            throw new ArgumentException("Estilo de mensagem inválido.", nameof(Style));
        }

        if (!Animations.Contains(EntranceAnimation, StringComparer.Ordinal) ||
            !Animations.Contains(ExitAnimation, StringComparer.Ordinal))
        {
            throw new ArgumentException("Animação de mensagem inválida.");
        }

        ValidateColor(BackgroundColor, nameof(BackgroundColor));
        ValidateColor(TextColor, nameof(TextColor));
        ValidateColor(AccentColor, nameof(AccentColor));
        return this;
    }

    private static void ValidateColor(string color, string parameter)
    {
        // The whitespace test runs first so color[0] never indexes an empty string; the rest
        // accepts '#' plus 6 or 8 hex digits of either case, so "#06183B" (length 7) passes.
        if (string.IsNullOrWhiteSpace(color) ||
            color[0] != '#' ||
            color.Length is not 7 and not 9 ||
            !color[1..].All(Uri.IsHexDigit))
        {
            throw new ArgumentException("Use cores no formato hexadecimal #RRGGBB.", parameter);
        }
    }
}
