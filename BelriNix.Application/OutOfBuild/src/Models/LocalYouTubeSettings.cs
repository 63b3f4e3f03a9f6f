/*
 * Immutable YouTube playback settings: content type, id and public URL, plus volume, autoplay and
 * repeat defaults and an optional current video, playlist and index.
 */
namespace BelriNix.Application.Models;

public sealed record LocalYouTubeSettings(
    string ContentType,
    string ContentId,
    string PublicUrl,
    int Volume = 50,
    bool AutoPlay = true,
    bool Repeat = true,
    string? CurrentVideoId = null,
    string? CurrentPlaylistId = null,
    int? CurrentPlaylistIndex = null)
{
    public static LocalYouTubeSettings Default { get; } = new("video", "dQw4w9WgXcQ", "https://www.youtube.com/watch?v=dQw4w9WgXcQ");
}
