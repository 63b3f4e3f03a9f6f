/*
 * Immutable QR code overlay options; Validate checks only Size and returns the same instance, so
 * it can be chained after construction.
 */
namespace BelriNix.Application.Models;

public sealed record QrCodeSettings(
    bool Enabled = false,
    int Size = DefaultSize,
    string Position = "BottomRight",
    int MarginRight = 24,
    int MarginBottom = 24,
    string Url = "")
{
    public const int MinSize = 120;
    public const int MaxSize = 360;
    public const int SizeStep = 20;
    public const int DefaultSize = 180;

    public QrCodeSettings Validate()
    {
        // Both bounds are inclusive: 120 and 360 pass, while 119 or 361 throw.
        if (Size < MinSize || Size > MaxSize)
        {
            throw new ArgumentOutOfRangeException(nameof(Size), $"O tamanho do QR Code deve ficar entre {MinSize} e {MaxSize} pixels.");
        }

        return this;
    }
}
