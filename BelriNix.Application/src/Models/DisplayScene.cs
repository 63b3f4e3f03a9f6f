/*
 * Describes what a display surface shows: its logical size, safe-area margin, and logo, sponsor
 * and message layers. Scene validation checks the dimensions and the safe area, then delegates to
 * the logo. Sponsor and message are not checked here.
 */
namespace BelriNix.Application.Models;

public sealed record DisplayScene(SharedPlaybackState Playback, DisplayContentType ContentType, ContentLayout Layout, double LogicalWidth, double LogicalHeight, double SafeAreaPercent, SceneLogo Logo, SceneSponsor Sponsor, SceneMessage Message, DateTimeOffset Revision)
{
    public const string SurfaceName = "MiniPlayerSurface";
    public bool HasAdministrativeChrome => false;
    public bool HasAndmSeal => false;
    /// <summary>
    /// A bad width or a bad height both report LogicalWidth as the parameter. The safe area is
    /// accepted from 0 to 25 inclusive.
    /// </summary>
    public DisplayScene Validate() { if (LogicalWidth <= 0 || LogicalHeight <= 0) throw new ArgumentOutOfRangeException(nameof(LogicalWidth)); if (SafeAreaPercent is < 0 or > 25) throw new ArgumentOutOfRangeException(nameof(SafeAreaPercent)); Logo.Validate(); return this; }
}

public sealed record SceneLogo(string? Source, double PositionX, double PositionY, double SizePercent, double Opacity, string Movement, string Effect)
{
    /// <summary>
    /// Coordinates and opacity must be within 0 to 1, and size within 0 to 100. An opacity of 1.5
    /// fails under the SizePercent name.
    /// </summary>
    public SceneLogo Validate() { if (PositionX is < 0 or > 1 || PositionY is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(PositionX)); if (SizePercent is < 0 or > 100 || Opacity is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(SizePercent)); return this; }
}
