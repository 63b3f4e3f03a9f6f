/*
 * Two immutable records describe an output surface: one holds its pixel size and offset, and the
 * LED panel version also holds fill mode, crop focus, rotation, mirroring, background color and an
 * optional monitor device name. Both derive an aspect ratio, and the LED profile also derives an
 * orientation. Nothing is checked when a record is built. Each Validate throws on the first rule
 * that fails, or returns the same instance so the call can be chained after construction or a
 * with-expression.
 */
namespace BelriNix.Application.Models;

public sealed record DisplayOutputProfile(
    int PixelWidth = 1920,
    int PixelHeight = 1080,
    int OffsetX = 0,
    int OffsetY = 0)
{
    /// <summary>
    /// A height of zero or less gives 0 instead of dividing by zero; the defaults give 1920/1080 ≈
    /// 1.78.
    /// </summary>
    public double AspectRatio => PixelHeight > 0
        ? (double)PixelWidth / PixelHeight
        : 0;

    public DisplayOutputProfile Validate()
    {
        if (PixelWidth is < 64 or > 32768 || PixelHeight is < 64 or > 32768)
            throw new ArgumentOutOfRangeException(nameof(PixelWidth),
                "A resolução da saída deve ficar entre 64 e 32768 pixels por eixo.");

        if (OffsetX is < 0 or > 32768 || OffsetY is < 0 or > 32768)
            throw new ArgumentOutOfRangeException(nameof(OffsetX),
                "A posição da saída deve ficar entre 0 e 32768 pixels por eixo.");

        return this;
    }
}

public sealed record LedOutputProfile(
    int PixelWidth = 1920,
    int PixelHeight = 1080,
    ScreenFillMode FillMode = ScreenFillMode.UniformToFill,
    CropFocus Focus = CropFocus.Center,
    int RotationDegrees = 0,
    bool MirrorHorizontal = false,
    bool MirrorVertical = false,
    string BackgroundColor = "#000000")
{
    public string? MonitorDeviceName { get; init; }

    public int OffsetX { get; init; }

    public int OffsetY { get; init; }

    public double AspectRatio => PixelHeight > 0
        ? (double)PixelWidth / PixelHeight
        : 0;

    public ScreenOrientation Orientation => PixelWidth == PixelHeight
        ? ScreenOrientation.Square
        : PixelWidth > PixelHeight
            ? ScreenOrientation.Landscape
            : ScreenOrientation.Portrait;

    public LedOutputProfile Validate()
    {
        if (PixelWidth is < 64 or > 32768 || PixelHeight is < 64 or > 32768)
            throw new ArgumentOutOfRangeException(nameof(PixelWidth),
                "A resolução do Painel LED deve ficar entre 64 e 32768 pixels por eixo.");

        if (OffsetX is < 0 or > 32768 || OffsetY is < 0 or > 32768)
            throw new ArgumentOutOfRangeException(nameof(OffsetX),
                "A posição do Painel LED deve ficar entre 0 e 32768 pixels por eixo.");

        // Only quarter turns pass, so a value of 45 or -90 throws.
        if (RotationDegrees is not 0 and not 90 and not 180 and not 270)
            throw new ArgumentOutOfRangeException(nameof(RotationDegrees),
                "Use rotação de 0°, 90°, 180° ou 270°.");

        // This accepts '#' followed by six or eight hex digits: "#00FF00" passes, "00FF00" fails
        // the first-character check, and "#00FF0" fails the length check.
        if (string.IsNullOrWhiteSpace(BackgroundColor)
            || BackgroundColor.Length is not (7 or 9)
            || BackgroundColor[0] != '#'
            || !BackgroundColor[1..].All(Uri.IsHexDigit))
            throw new ArgumentException("Use a cor de fundo no formato hexadecimal #RRGGBB.", nameof(BackgroundColor));

        // The fill mode and focus checks are handed to ContentLayout.Validate, and its return
        // value is discarded.
        _ = new ContentLayout(FillMode, Focus).Validate();
        return this;
    }
}
