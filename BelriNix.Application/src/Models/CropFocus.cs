/*
 * Anchor choices for cropping content; Custom sits beside five fixed positions.
 */
namespace BelriNix.Application.Models;

public enum CropFocus
{
    Center,
    Left,
    Right,
    Top,
    Bottom,
    Custom
}
