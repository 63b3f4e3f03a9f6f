namespace BelriNix.Player.Windows.Services;

/// <summary>
/// One entry of an output resolution list. The custom entry carries no size of its own: picking it
/// keeps the size typed in the width and height boxes.
/// </summary>
public sealed record DisplayResolutionOption(int Width, int Height, bool IsCustom, string Label);
