/*
 * Holds a broadcast template's identity, its image and the viewport and overlap fractions that
 * place content inside it; Validate checks them and returns the same instance when they fit.
 */
namespace BelriNix.Application.Models;

public sealed record BroadcastTemplateSettings(
    bool Enabled = false,
    string Id = "resenha-delivery-l",
    string Name = "NORROVIO PLAYER — Institucional",
    string? ImagePath = null,
    double ViewportX = 0.2031,
    double ViewportY = 0,
    double ViewportWidth = 0.7943,
    double ViewportHeight = 0.7759,
    double OverlapLeft = 0.01,
    double OverlapTop = 0,
    double OverlapRight = 0,
    double OverlapBottom = 0.012,
    DateTimeOffset? UpdatedAtUtc = null)
{
    public static BroadcastTemplateSettings Default { get; } = new();

    public BroadcastTemplateSettings Validate()
    {
        // Every value is a fraction of the template size. The viewport must stay within 0–1 on
        // each axis (the default X 0.2031 plus width 0.7943 gives 0.9974), and each overlap is
        // capped at 0.1.
        if (ViewportX is < 0 or > 1 ||
            ViewportY is < 0 or > 1 ||
            ViewportWidth is <= 0 or > 1 ||
            ViewportHeight is <= 0 or > 1 ||
            ViewportX + ViewportWidth > 1 ||
            ViewportY + ViewportHeight > 1 ||
            OverlapLeft is < 0 or > 0.1 ||
            OverlapTop is < 0 or > 0.1 ||
            OverlapRight is < 0 or > 0.1 ||
            OverlapBottom is < 0 or > 0.1)
        {
            throw new ArgumentOutOfRangeException(nameof(ViewportWidth), "A área útil do template é inválida.");
        }

        return this;
    }
}
