namespace BelriNix.Player.Windows.Templates;

public static partial class BroadcastTemplateImageValidator
{
    /// <summary>
    /// Videos are not decoded here: the opening bytes must be those of the container the extension
    /// names (an ISO/QuickTime box for MP4 and MOV, the EBML mark for WebM), and the file may not
    /// exceed MaxVideoBytes. Both failures throw the same ArgumentException, like the image checks.
    /// </summary>
    private static void ValidateVideo(string sourcePath, long size, string extension)
    {
        var header = new byte[8];
        var read = 0;
        if (size <= MaxVideoBytes)
        {
            using var stream = System.IO.File.OpenRead(sourcePath);
            read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        }
        var matchesContainer = extension == ".webm"
            ? header[0] == 0x1A && header[1] == 0x45 && header[2] == 0xDF && header[3] == 0xA3
            : System.Text.Encoding.ASCII.GetString(header, 4, 4) is "ftyp" or "moov" or "mdat" or "wide" or "free" or "skip";
        if (read < header.Length || !matchesContainer)
            throw new System.ArgumentException(
                $"O vídeo deve ser um MP4, MOV ou WebM válido de até {MaxVideoBytes / 1_048_576} MB.");
    }
}
