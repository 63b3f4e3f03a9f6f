/*
 * Ways a logo can move; None is zero and the default, so an unset value means no movement.
 */
namespace BelriNix.Application.Models;

public enum LogoMovementType
{
    None,
    SoftEntrance,
    SlideHorizontal,
    SlideVertical,
    Float,
    Traverse,
    Bounce,
    FadeLoop,
    Pulse,
    SoftEntry,
    HorizontalSlide,
    VerticalSlide,
    Floating,
    CrossScreen,
    AppearDisappear,
    Fade,
    Zoom,
    Blink,
    HorizontalLoop,
    HorizontalBounce,
    VerticalSweep
}
