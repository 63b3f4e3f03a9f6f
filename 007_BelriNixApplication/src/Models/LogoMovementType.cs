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
    Pulse
}
