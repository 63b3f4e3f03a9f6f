namespace BelriNix.Application.Models;

public enum ScreenFillMode
{
    Uniform,
    UniformToFill,
    Stretch,
    Original,
    Custom
}
