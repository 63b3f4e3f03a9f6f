/*
 * Restricts top-level navigation to absolute https URLs on the app's local host.
 */
namespace BelriNix.Player.Windows.YouTube;

public static class YouTubeNavigationPolicy
{
    public const string LocalOrigin = "https://app.belrinix.local";

    /// <summary>
    /// Null, relative and non-https URLs, and other hosts, return false; the host comparison
    /// ignores case.
    /// </summary>
    public static bool IsAllowedTopLevelNavigation(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
               uri.Scheme == Uri.UriSchemeHttps &&
               uri.Host.Equals("app.belrinix.local", StringComparison.OrdinalIgnoreCase);
    }
}
