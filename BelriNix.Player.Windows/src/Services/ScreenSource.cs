namespace BelriNix.Player.Windows.Services;

/// <summary>What the screen window is showing: the YouTube player, the sponsor loop or live TV.</summary>
public enum ScreenSource
{
    YouTube,
    Sponsors,
    Iptv,
}
