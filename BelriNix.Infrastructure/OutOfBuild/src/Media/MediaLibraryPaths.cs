/*
 * Derives the media library layout from one root, by default a "media" folder under
 * ProductDataPaths.LocalRoot, with source, processed, thumbnails and temporary subfolders. The
 * constructor only builds the paths; EnsureExists creates the folders.
 */
using BelriNix.Application.Abstractions;

namespace BelriNix.Infrastructure.Media;

/// <summary>Organiza mídias originais, processadas, miniaturas e arquivos temporários.</summary>
public sealed class MediaLibraryPaths : IMediaPathProvider
{
    public MediaLibraryPaths(string? root = null)
    {
        Root = root ?? Path.Combine(ProductDataPaths.LocalRoot, "media");
        Source = Path.Combine(Root, "source");
        Processed = Path.Combine(Root, "processed");
        Thumbnails = Path.Combine(Root, "thumbnails");
        Temporary = Path.Combine(Root, "temporary");
    }

    public string Root { get; }
    public string Source { get; }
    public string Processed { get; }
    public string Thumbnails { get; }
    public string Temporary { get; }

    public void EnsureExists()
    {
        foreach (var directory in new[] { Source, Processed, Thumbnails, Temporary })
            Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// Processed files are named by the GUID in "N" form with an .mp4 extension, whatever the
    /// source format was.
    /// </summary>
    public string GetProcessedPath(Guid id) => Path.Combine(Processed, $"{id:N}.mp4");
}
