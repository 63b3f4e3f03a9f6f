/*
 * Holds YouTube playback settings: content source, volume, autoplay, repeat and the optional
 * current video and playlist position.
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
    /// <summary>
    /// Fallback of a single video, with volume 50, autoplay and repeat on, and no current position.
    /// </summary>
    public static LocalYouTubeSettings Default { get; } = new(
        ContentType: "video",
        ContentId: "dQw4w9WgXcQ",
        PublicUrl: "https://www.youtube.com/watch?v=dQw4w9WgXcQ");
}
