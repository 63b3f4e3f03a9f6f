/*
 * Fixed layout on a 1920×1080 reference frame: a 390-pixel left column and a 241-pixel footer
 * leave a video viewport given as fractions of the frame.
 */
namespace BelriNix.Application.Models;

public static class BroadcastTemplateStandard
{
    public const int LeftColumnPixels = 390;

    public const int FooterPixels = 241;

    public const int ReferenceWidthPixels = 1920;

    public const int ReferenceHeightPixels = 1080;

    /// <summary>
    /// 390 / 1920 = 0.203125; the cast forces floating division, since integer division would give
    /// 0.
    /// </summary>
    public const double ViewportX = (double)LeftColumnPixels / ReferenceWidthPixels;

    public const double ViewportY = 0.0;

    /// <summary>
    /// (1920 − 390) / 1920 = 0.796875, so the viewport reaches the right edge.
    /// </summary>
    public const double ViewportWidth = (ReferenceWidthPixels - LeftColumnPixels) / (double)ReferenceWidthPixels;

    /// <summary>
    /// (1080 − 241) / 1080 ≈ 0.7769, so the viewport covers the top 839 pixels.
    /// </summary>
    public const double ViewportHeight = (ReferenceHeightPixels - FooterPixels) / (double)ReferenceHeightPixels;

    public const double OverlapLeft = 0.0;

    public const double OverlapTop = 0.0;

    public const double OverlapRight = 0.0;

    public const double OverlapBottom = 0.0;
}
