/*
 * Positions for a template: four corners, Center, or Bottom.
 */
namespace BelriNix.Application.Models;

public enum TemplatePlacement
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    Center,
    Bottom
}
