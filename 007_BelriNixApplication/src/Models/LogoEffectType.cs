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
    Sway
}
