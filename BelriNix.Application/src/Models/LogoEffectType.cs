/*
 * Effects a logo can run; None is zero and the default, so an unset value means no effect.
 */
namespace BelriNix.Application.Models;

public enum LogoEffectType
{
    None,
    SoftBlink,
    OpacityPulse,
    ScalePulse,
    SoftGlow,
    SoftRotate,
    FadeIn,
    FadeOut,
    Sway,
    SoftRotation,
    Appear,
    Disappear,
    Shake,
    Fade,
    Pulse,
    Zoom,
    Blink,
    Flash,
    Celebrate,
    Glow
}
