/*
 * Enumerations for logo position, movement and effect animation, crop focus, and how content fills
 * the screen.
 */
namespace BelriNix.Application.Models;

public enum LogoPositionMode
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    TopCenter,
    BottomCenter,
    Center,
    Custom
}

public enum LogoMovementType
{
    /// <summary>
    /// None is the zero value, so a field never assigned defaults to no movement.
    /// </summary>
    None,
    SoftEntrance,
    SlideHorizontal,
    SlideVertical,
    Float,
    Traverse,
    Bounce,
    FadeLoop,
    Pulse
}

public enum LogoEffectType
{
    /// <summary>
    /// None is also zero here, so an unassigned effect defaults to no effect.
    /// </summary>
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

public enum CropFocus
{
    Center,
    Left,
    Right,
    Top,
    Bottom,
    Custom
}

public enum ScreenFillMode
{
    Uniform,
    UniformToFill,
    Stretch,
    Original,
    Custom
}
