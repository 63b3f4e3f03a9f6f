/*
 * Ways content fills the screen; Uniform is zero and the default.
 */
namespace BelriNix.Application.Models;

public enum ScreenFillMode
{
    Uniform,
    UniformToFill,
    Stretch,
    Original,
    Custom,
    Fill,
    FillScreen,
    FitCover,
    FitWithoutCropping,
    OriginalSize
}
