/*
 * Screen shape: landscape, portrait or square.
 */
namespace BelriNix.Application.Models;

public enum ScreenOrientation
{
    Landscape,
    Portrait,
    Square
}
