namespace BelriNix.Infrastructure;

/// <summary>
/// Replaces a file in one step: the content goes to a temporary file beside the target, is
/// flushed to disk and then moved over the target, so readers see the old or the new content.
/// </summary>
public static class DurableFile
{
    public static void WriteAllTextAtomic(string path, string contents)
        => WriteAllBytesAtomic(path, System.Text.Encoding.UTF8.GetBytes(contents));

    public static void WriteAllBytesAtomic(string path, byte[] contents)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(contents);
        var destination = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // A unique temporary name keeps concurrent writers from sharing one temporary file.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(contents);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
