/*
 * Fixed values between 0 and 1 for a broadcast template's viewport rectangle and its overlap on
 * each side.
 */
namespace BelriNix.Application.Models;

public static class BroadcastTemplateStandard
{
    public const double ViewportX = 0.2031;
    public const double ViewportY = 0;
    public const double ViewportWidth = 0.7943;
    public const double ViewportHeight = 0.7759;

    public const double OverlapLeft = 0.010;
    public const double OverlapTop = 0;
    public const double OverlapRight = 0;
    public const double OverlapBottom = 0.012;
}
