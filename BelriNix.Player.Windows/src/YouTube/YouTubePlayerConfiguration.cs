/*
 * Immutable settings for a player that shows a YouTube video or playlist and sponsor videos loaded
 * from local files. Each record checks its own values through IsValid, and the player settings
 * defer per-file checks to each sponsor entry.
 */
namespace BelriNix.Player.Windows.YouTube;

public sealed record YouTubePlayerConfiguration(
    string ContentType,
    string ContentId,
    int Volume,
    int SponsorIntervalSeconds,
    bool EnableDevTools,
    string? SponsorRootPath = null,
    IReadOnlyList<SponsorVideoConfiguration>? SponsorVideos = null,
    int? FixedSponsorDurationSeconds = null,
    long MaximumSponsorFileSizeBytes = 1_073_741_824,
    bool EnableDetailedLogs = false)
{
    public static YouTubePlayerConfiguration? LoadDevelopment(string baseDirectory)
    {
        return null;
    }

    /// <summary>
    /// Every clause must hold: volume 0–100, an interval of at least 30 seconds, and a fixed
    /// duration that is either absent or 1–60. A sponsor root path is required only when one or
    /// more sponsor videos are listed, so a null or empty list passes without a root.
    /// </summary>
    public bool IsValid() => Volume is >= 0 and <= 100
                             && SponsorIntervalSeconds >= 30
                             && MaximumSponsorFileSizeBytes > 0
                             && FixedSponsorDurationSeconds is null
                                 or > 0 and <= 60
                             && (SponsorVideos is not { Count: > 0 }
                                 || (!string.IsNullOrWhiteSpace(SponsorRootPath)
                                     && SponsorVideos.All(video => video.IsValid())))
                             && (ContentType == "video" && YouTubeIdValidator.IsValidVideoId(ContentId)
                                 || ContentType == "playlist" && YouTubeIdValidator.IsValidPlaylistId(ContentId));
}

public sealed record SponsorVideoConfiguration(
    string FileName,
    int DurationSeconds = 20,
    bool IsActive = true)
{
    /// <summary>
    /// The file name must be relative and must not contain "..", so it cannot point outside the
    /// sponsor root. Duration must be 1–60 seconds.
    /// </summary>
    public bool IsValid() => !string.IsNullOrWhiteSpace(FileName)
                             && DurationSeconds is > 0 and <= 60
                             && !Path.IsPathFullyQualified(FileName)
                             && !FileName.Contains("..", StringComparison.Ordinal);
}
