/*
 * Validates YouTube video and playlist identifiers and extracts them from raw ids or https YouTube
 * links. Both extractors run IsSafeInput first and accept the input unchanged if it already
 * matches the id pattern. Otherwise they parse it as an https URI on a fixed host list and take
 * the id from the youtu.be path or from the v or list query parameter. The two generated regexes
 * define what counts as a valid id.
 */
using System.Text.RegularExpressions;

namespace BelriNix.Player.Windows.YouTube;

public static partial class YouTubeIdValidator
{
    /// <summary>
    /// Upper bound checked by IsSafeInput before any URI parsing or regex matching.
    /// </summary>
    private const int MaximumInputLength = 512;

    /// <summary>
    /// Null is rejected; otherwise the value must be exactly 11 letters, digits, underscores or
    /// hyphens, e.g. "abcDEF12_-3".
    /// </summary>
    public static bool IsValidVideoId(string? value)
        => value is not null && VideoIdPattern().IsMatch(value);

    /// <summary>
    /// Accepts the prefixes PL, OL, FL, UU, LL and RD followed by 8 to 64 id characters, so the
    /// whole id is 10 to 66 characters long.
    /// </summary>
    public static bool IsValidPlaylistId(string? value)
        => value is not null && PlaylistIdPattern().IsMatch(value);

    // An auto-generated YouTube Mix (RD...) is regenerated dynamically on every
    // request and has no fixed video list, so it cannot be loaded as a
    // playlist. Reject it.
    public static bool IsLoadablePlaylistId(string? value)
        => IsValidPlaylistId(value) &&
           (value!.StartsWith("PL", StringComparison.Ordinal) ||
            value.StartsWith("OL", StringComparison.Ordinal) ||
            value.StartsWith("FL", StringComparison.Ordinal) ||
            value.StartsWith("UU", StringComparison.Ordinal) ||
            value.StartsWith("LL", StringComparison.Ordinal));

    /// <summary>
    /// On failure videoId is left null despite the non-nullable signature, so callers must check
    /// the return value first.
    /// </summary>
    public static bool TryExtractVideoId(string? input, out string videoId)
    {
        videoId = null!;
        if (!IsSafeInput(input))
        {
            return false;
        }

        // A bare id returns here without any URI parsing.
        if (IsValidVideoId(input))
        {
            videoId = input!;
            return true;
        }

        if (!TryParseYouTubeUri(input!, out var uri))
        {
            return false;
        }

        var candidate = uri.Host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase)
            ? uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
            : GetQueryValue(uri.Query, "v");

        // The candidate is checked again because path segments and unescaped query values can be
        // anything; a missing parameter yields null, which also fails here.
        if (!IsValidVideoId(candidate))
        {
            return false;
        }

        videoId = candidate!;
        return true;
    }

    /// <summary>
    /// Follows TryExtractVideoId, but the id always comes from the list query parameter, youtu.be
    /// links included; RD mixes pass here, since only IsLoadablePlaylistId rejects them.
    /// </summary>
    public static bool TryExtractPlaylistId(string? input, out string playlistId)
    {
        playlistId = null!;
        if (!IsSafeInput(input))
        {
            return false;
        }

        if (IsValidPlaylistId(input))
        {
            playlistId = input!;
            return true;
        }

        if (!TryParseYouTubeUri(input!, out var uri))
        {
            return false;
        }

        var candidate = GetQueryValue(uri.Query, "list");
        if (!IsValidPlaylistId(candidate))
        {
            return false;
        }

        playlistId = candidate!;
        return true;
    }

    /// <summary>
    /// Trim changing the length means there is leading or trailing whitespace, so such input is
    /// refused, as is empty input, input over 512 characters and any angle bracket.
    /// </summary>
    private static bool IsSafeInput(string? input)
        => !string.IsNullOrEmpty(input) &&
           input.Length <= MaximumInputLength &&
           input.Trim().Length == input.Length &&
           !input.Contains('<', StringComparison.Ordinal) &&
           !input.Contains('>', StringComparison.Ordinal);

    private static bool TryParseYouTubeUri(string input, out Uri uri)
    {
        uri = null!;
        // Relative input and schemes other than https, such as http, return false.
        if (!Uri.TryCreate(input, UriKind.Absolute, out var parsed) || parsed.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        // Hosts must match exactly, so other subdomains such as music.youtube.com are rejected.
        if (!(parsed.Host.Equals("youtube.com", StringComparison.OrdinalIgnoreCase) ||
              parsed.Host.Equals("www.youtube.com", StringComparison.OrdinalIgnoreCase) ||
              parsed.Host.Equals("m.youtube.com", StringComparison.OrdinalIgnoreCase) ||
              parsed.Host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        uri = parsed;
        return true;
    }

    private static string? GetQueryValue(string query, string key)
    {
        // Pairs split on the first '=' only, so "v=a=b" yields "a=b"; pairs without '=' are
        // skipped, and keys and values are percent-decoded, with the first matching key winning.
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2, StringSplitOptions.None);
            if (parts.Length == 2 && Uri.UnescapeDataString(parts[0]).Equals(key, StringComparison.Ordinal))
            {
                return Uri.UnescapeDataString(parts[1]);
            }
        }

        return null;
    }

    [GeneratedRegex("^[A-Za-z0-9_-]{11}$", RegexOptions.CultureInvariant)]
    private static partial Regex VideoIdPattern();

    [GeneratedRegex("^(PL|OL|FL|UU|LL|RD)[A-Za-z0-9_-]{8,64}$", RegexOptions.CultureInvariant)]
    private static partial Regex PlaylistIdPattern();
}
