/*
 * Logo placement: four corners, top or bottom centre, centre, or custom.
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
