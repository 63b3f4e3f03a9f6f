/*
 * Describes one display template: its media file, timing, sort order, client and a viewport given
 * as fractions of the area. Validate checks these rules on an instance and returns it unchanged,
 * so a caller can write item.Validate() inline. IsVideo and IsTransparentVideo classify the file
 * by extension only.
 */
namespace BelriNix.Application.Models;

public sealed record LocalTemplateItem(
    Guid Id,
    string Name,
    string ImagePath,
    int DisplaySeconds,
    int IntervalSeconds,
    bool IsActive,
    int SortOrder,
    double ViewportX = 0.203125,
    double ViewportY = 0,
    double ViewportWidth = 0.796875,
    double ViewportHeight = 0.7768518518518519,
    double OverlapLeft = 0,
    double OverlapTop = 0,
    double OverlapRight = 0,
    double OverlapBottom = 0,
    string ClientName = "Sem cliente")
{
    public bool IsVideo
    {
        get
        {
            // The extension includes the leading dot and is compared case-insensitively, so
            // "clip.MP4" counts as video.
            var extension = Path.GetExtension(ImagePath);
            return extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".mov", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".webm", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A WebM file is both a video and a transparent video; MP4 and MOV are video but not
    /// transparent.
    /// </summary>
    public bool IsTransparentVideo => Path.GetExtension(ImagePath).Equals(".webm", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Throws on the first rule broken, checked in the order below.
    /// </summary>
    public LocalTemplateItem Validate()
    {
        if (string.IsNullOrWhiteSpace(Name)) throw new ArgumentException("Informe o nome do template.");
        if (string.IsNullOrWhiteSpace(ClientName)) throw new ArgumentException("Informe o cliente responsável pelo template.");
        if (DisplaySeconds is < 3 or > 300) throw new ArgumentOutOfRangeException(nameof(DisplaySeconds), "Tempo de exibição deve ficar entre 3 e 300 segundos.");
        if (IntervalSeconds is < 0 or > 3600) throw new ArgumentOutOfRangeException(nameof(IntervalSeconds), "Intervalo deve ficar entre 0 e 3600 segundos.");
        // Lower-casing lets "PHOTO.JPG" pass the allowed-extension check.
        var extension = Path.GetExtension(ImagePath).ToLowerInvariant();
        if (extension is not (".png" or ".jpg" or ".jpeg" or ".mp4" or ".mov" or ".webm")) throw new ArgumentException("O template deve usar PNG, JPG/JPEG, MP4, MOV ou WebM.");
        // The viewport must lie inside the unit square, and width and height must be above zero.
        // With the defaults, X 0.203125 plus width 0.796875 is exactly 1, which passes because
        // only a sum above 1 fails. Every viewport failure names ViewportWidth.
        if (ViewportX < 0 || ViewportX > 1 || ViewportY < 0 || ViewportY > 1 || ViewportWidth <= 0 || ViewportWidth > 1 || ViewportHeight <= 0 || ViewportHeight > 1 || ViewportX + ViewportWidth > 1 || ViewportY + ViewportHeight > 1) throw new ArgumentOutOfRangeException(nameof(ViewportWidth), "A área útil do template é inválida.");
        return this;
    }
}
