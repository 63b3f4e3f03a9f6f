/*
 * Describes how a QR code overlay is drawn: size, position, opacity, caption and colours. The
 * record's parameter defaults give a ready configuration, and Validate checks ranges, caption
 * length and colour format, throwing on the first failure or returning the same instance so calls
 * can chain.
 */
namespace BelriNix.Application.Models;

public sealed record QrCodeSettings(
    bool Enabled = false,
    int Size = QrCodeSettings.DefaultSize,
    string Position = "BottomRight",
    int MarginRight = 24,
    int MarginBottom = 24,
    string Url = "",
    double PositionX = .72,
    double PositionY = .58,
    int OpacityPercent = 100,
    bool ShowCaption = true,
    string Caption = "Escaneie o QR Code e envie sua mensagem para o telão.",
    string BackgroundColor = "#06183B",
    string ForegroundColor = "#FFFFFF",
    int Margin = 24,
    int CornerRadius = 10)
{
    public const int MinSize = 120;
    public const int MaxSize = 360;
    public const int SizeStep = 20;
    /// <summary>
    /// Being const lets it serve as the Size parameter default; 180 lies inside the 120–360 range.
    /// </summary>
    public const int DefaultSize = 180;

    /// <summary>
    /// Url, Position, MarginRight, MarginBottom and ShowCaption are not checked here.
    /// </summary>
    public QrCodeSettings Validate()
    {
        // Bounds are inclusive: 120 and 360 pass, while 100 throws.
        if (Size is < MinSize or > MaxSize) throw new ArgumentOutOfRangeException(nameof(Size), $"O tamanho do QR Code deve ficar entre {MinSize} e {MaxSize} pixels.");
        if (PositionX is < 0 or > 1 || PositionY is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(PositionX));
        // Any of the three range failures reports OpacityPercent as the parameter name.
        if (OpacityPercent is < 10 or > 100 || Margin is < 0 or > 200 || CornerRadius is < 0 or > 80) throw new ArgumentOutOfRangeException(nameof(OpacityPercent));
        if (Caption.Length > 160) throw new ArgumentException("A legenda do QR Code deve ter até 160 caracteres.", nameof(Caption));
        ValidateColor(BackgroundColor, nameof(BackgroundColor));
        ValidateColor(ForegroundColor, nameof(ForegroundColor));
        return this;
    }

    private static void ValidateColor(string color, string parameter)
    {
        // A '#' must be followed by 6 or 8 hex digits, so "#06183B" (length 7) passes and "#FFF"
        // (length 4) throws.
        if (string.IsNullOrWhiteSpace(color) || color[0] != '#' || color.Length is not (7 or 9) || color[1..].Any(character => !Uri.IsHexDigit(character)))
            throw new ArgumentException("Use cores no formato hexadecimal #RRGGBB.", parameter);
    }
}
