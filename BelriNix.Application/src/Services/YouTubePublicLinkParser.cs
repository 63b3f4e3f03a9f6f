/*
 * Turns a pasted public YouTube link into navigation state, and from that into local player
 * settings. Links that are not https or not on a YouTube host, and links that yield neither a
 * valid video id nor a playlist id, raise ArgumentException.
 */
using System.Web;
using BelriNix.Application.Models;

namespace BelriNix.Application.Services;

public static class YouTubePublicLinkParser
{
    public static YouTubeNavigationState ParseNavigation(string input, double position = 0, string playbackStatus = "paused")
    {
        // Input is trimmed first; a null or relative input fails TryCreate and throws the same
        // error.
        if (!Uri.TryCreate(input?.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            (!uri.Host.EndsWith("youtube.com", StringComparison.OrdinalIgnoreCase) &&
             !uri.Host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("Cole um link válido do YouTube.", nameof(input));

        var query = HttpUtility.ParseQueryString(uri.Query);
        var videoId = uri.Host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase)
            ? uri.AbsolutePath.Trim('/')
            : uri.AbsolutePath.StartsWith("/shorts/", StringComparison.OrdinalIgnoreCase) || uri.AbsolutePath.StartsWith("/live/", StringComparison.OrdinalIgnoreCase)
                ? uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1)
                : query["v"];
        var playlistId = query["list"];
        // Malformed ids are dropped rather than rejected, so a bad v with a valid list still
        // parses as a playlist.
        if (!IsVideoId(videoId)) videoId = null;
        if (!IsPlaylistId(playlistId)) playlistId = null;
        // Only a positive integer index is kept; "0", text or a missing value gives null.
        int? index = int.TryParse(query["index"], out var parsedIndex) && parsedIndex > 0 ? parsedIndex : null;
        if (videoId is null && playlistId is null) throw new ArgumentException("Não foi possível identificar o vídeo ou a playlist.", nameof(input));
        return new YouTubeNavigationState(videoId, playlistId, index, Math.Max(0, position), playbackStatus, uri.AbsoluteUri, DateTimeOffset.UtcNow);
    }

    public static LocalYouTubeSettings Parse(string input,int volume,bool autoplay,bool repeat)
    {
        var state=ParseNavigation(input);
        // A playlist wins when both ids exist; id is never null here because ParseNavigation
        // throws when both are missing.
        var mode=state.PlaylistId is null?"video":"playlist";
        var id=state.PlaylistId??state.VideoId;
        return new LocalYouTubeSettings(mode,id!,state.SourceUrl,volume,autoplay,repeat,state.VideoId,state.PlaylistId,state.PlaylistIndex);
    }
    /// <summary>
    /// char.IsLetterOrDigit also accepts non-ASCII letters and digits.
    /// </summary>
    private static bool IsVideoId(string? value)=>value is { Length:11 } && value.All(c=>char.IsLetterOrDigit(c)||c is '-' or '_');
    private static bool IsPlaylistId(string? value)=>value is { Length: >=10 and <=100 } && value.All(c=>char.IsLetterOrDigit(c)||c is '-' or '_');
}
