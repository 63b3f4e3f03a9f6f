/*
 * Checks a sponsor media file in a fixed order and returns the failure code of the first check
 * that fails, or success with the resolved full path. A relative path is joined to the configured
 * root. The resolved path must stay under that root, have an allowed extension, exist, fit the
 * size limit and start with either an image header or an "ftyp" box.
 */
using BelriNix.Application.Services;
using BelriNix.Domain.Entities;
using System.Text;

namespace BelriNix.Player.Windows.SponsorPlayback;

/// <summary>Valida mídia local de patrocinadores antes da reprodução.</summary>
public sealed class SponsorVideoValidator
{
    /// <summary>
    /// The set ignores case, so ".MP4" is accepted like ".mp4".
    /// </summary>
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".mp4", ".m4v", ".png", ".jpg", ".jpeg" };

    public SponsorValidationResult Validate(SponsorVideo video, SponsorPlaybackOptions options)
    {
        ArgumentNullException.ThrowIfNull(video);
        ArgumentNullException.ThrowIfNull(options);
        if (video.Duration <= TimeSpan.Zero) return SponsorValidationResult.Fail("SPONSOR_DURATION_INVALID");
        if (string.IsNullOrWhiteSpace(options.AllowedRootDirectory)) return SponsorValidationResult.Fail("SPONSOR_ROOT_INVALID");
        var root = Path.GetFullPath(options.AllowedRootDirectory);
        // The trailing separator stops a sibling folder such as "C:\media2" from passing as if it
        // were under root "C:\media".
        var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        // A fully qualified path that begins with two backslashes is rejected before any
        // resolution is done.
        if (Path.IsPathFullyQualified(video.LocalPath) && video.LocalPath.StartsWith(@"\\", StringComparison.Ordinal))
            return SponsorValidationResult.Fail("SPONSOR_UNC_NOT_ALLOWED");
        // GetFullPath collapses ".." segments, so "..\x.mp4" resolves outside the root and fails
        // the next check.
        var fullPath = Path.IsPathFullyQualified(video.LocalPath) ? Path.GetFullPath(video.LocalPath) : Path.GetFullPath(Path.Combine(root, video.LocalPath));
        if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return SponsorValidationResult.Fail("SPONSOR_PATH_OUTSIDE_ROOT");
        if (!AllowedExtensions.Contains(Path.GetExtension(fullPath))) return SponsorValidationResult.Fail("SPONSOR_EXTENSION_NOT_ALLOWED");
        var info = new FileInfo(fullPath);
        if (!info.Exists) return SponsorValidationResult.Fail("SPONSOR_FILE_NOT_FOUND");
        // Zero-length files and files larger than MaximumFileSizeBytes both fail here.
        if (info.Length <= 0 || info.Length > options.MaximumFileSizeBytes) return SponsorValidationResult.Fail("SPONSOR_FILE_SIZE_INVALID");
        try
        {
            using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // If the opened stream's length differs from the earlier FileInfo reading, the file is
            // reported as changed.
            if (stream.Length != info.Length) return SponsorValidationResult.Fail("SPONSOR_FILE_CHANGED");
            Span<byte> header = stackalloc byte[12];
            var isImage = SponsorMedia.IsStillImage(fullPath);
            // A read of fewer than 12 bytes fails. For a non-image, bytes 4 to 7 must spell "ftyp"
            // in ASCII.
            if (stream.Read(header) != header.Length || (isImage
                    ? !SponsorMedia.HasImageHeader(header)
                    : !Encoding.ASCII.GetString(header.Slice(4, 4)).Equals("ftyp", StringComparison.Ordinal)))
                return SponsorValidationResult.Fail("SPONSOR_CONTAINER_INVALID");
        }
        catch (IOException) { return SponsorValidationResult.Fail("SPONSOR_FILE_LOCKED"); }
        catch (UnauthorizedAccessException) { return SponsorValidationResult.Fail("SPONSOR_FILE_UNREADABLE"); }
        // Success returns the normalized full path, not the original LocalPath.
        return SponsorValidationResult.Success(fullPath);
    }
}
