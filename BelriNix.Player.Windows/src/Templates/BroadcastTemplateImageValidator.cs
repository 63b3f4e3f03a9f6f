/*
 * Checks that a chosen template file exists and has a supported type, validates it by kind, and
 * then copies it under a new unique name into a "broadcast-templates" folder below
 * ProductDataPaths.LocalRoot, returning the path of the copy. PNG and JPEG files are decoded to
 * check frame count, pixel size and file size against the constants here. MP4, MOV and WebM files
 * go to ValidateVideo. Any failed check throws ArgumentException with a user-facing message, and
 * in that case nothing is copied.
 */
namespace BelriNix.Player.Windows.Templates;

using BelriNix.Infrastructure;

public static partial class BroadcastTemplateImageValidator
{
    public const int MinWidth = 640;
    public const int MinHeight = 360;
    public const int MaxWidth = 7680;
    public const int MaxHeight = 4320;
    /// <summary>
    /// Pixel-count cap compared in HasSafeDimensions against width × height as a long; its value
    /// equals MaxWidth × MaxHeight.
    /// </summary>
    public const long MaxPixels = 33_177_600L;
    /// <summary>
    /// 20 MiB, so the error messages print MaxBytes / 1_048_576 as 20 MB.
    /// </summary>
    public const long MaxBytes = 20L * 1024L * 1024L;
    public const long MaxVideoBytes = 256L * 1024L * 1024L;

    public static string ValidateAndCopy(string sourcePath)
    {
        // Lower-cased so ".PNG" or ".Jpeg" reach the same case labels as their lower-case forms.
        var extension = System.IO.Path.GetExtension(sourcePath).ToLowerInvariant();
        var file = new System.IO.FileInfo(sourcePath);
        // Existence is checked before the extension, so a missing file of any type reports "not
        // found" rather than the unsupported-type message.
        if (!file.Exists)
            throw new System.ArgumentException("O arquivo do template não foi encontrado.");

        switch (extension)
        {
            case ".png":
                ValidatePng(sourcePath, file.Length);
                break;
            case ".jpg" or ".jpeg":
                ValidateJpeg(sourcePath, file.Length);
                break;
            case ".mp4" or ".mov" or ".webm":
                ValidateVideo(sourcePath, file.Length, extension);
                break;
            default:
                throw new System.ArgumentException("Selecione um template PNG, JPG/JPEG, MP4, MOV ou WebM.");
        }

        var directory = System.IO.Path.Combine(ProductDataPaths.LocalRoot, "broadcast-templates");
        System.IO.Directory.CreateDirectory(directory);
        // The "N" format gives 32 hex digits with no hyphens, so each copy gets a fresh name and
        // File.Copy, which does not overwrite here, never meets an earlier copy.
        var destination = System.IO.Path.Combine(
            directory,
            $"template-{System.Guid.NewGuid():N}{extension}");
        System.IO.File.Copy(sourcePath, destination);
        return destination;
    }

    private static void ValidateJpeg(string sourcePath, long size)
    {
        // OnLoad reads the whole image while the decoder is built, so a file that is not a
        // decodable JPEG throws here before any size rule is checked.
        var decoder = new System.Windows.Media.Imaging.JpegBitmapDecoder(
            new System.Uri(sourcePath),
            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        // Animated or multi-frame files are rejected, as is anything outside the pixel bounds or
        // over MaxBytes.
        if (decoder.Frames.Count != 1
            || !HasSafeDimensions(decoder.Frames[0])
            || size > MaxBytes)
            throw new System.ArgumentException(
                $"O JPG deve ter entre {MinWidth}×{MinHeight} e {MaxWidth}×{MaxHeight}, e até {MaxBytes / 1_048_576} MB.");
    }

    private static void ValidatePng(string sourcePath, long size)
    {
        var decoder = new System.Windows.Media.Imaging.PngBitmapDecoder(
            new System.Uri(sourcePath),
            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count != 1
            || !HasSafeDimensions(decoder.Frames[0])
            || size > MaxBytes)
            throw new System.ArgumentException(
                $"O PNG deve ter entre {MinWidth}×{MinHeight} e {MaxWidth}×{MaxHeight}, e até {MaxBytes / 1_048_576} MB.");
    }

    /// <summary>
    /// A 1920×1080 frame passes: both sides are inside the bounds and 2,073,600 pixels is under
    /// MaxPixels. A 600×400 frame fails on width alone.
    /// </summary>
    private static bool HasSafeDimensions(System.Windows.Media.Imaging.BitmapFrame frame) =>
        frame.PixelWidth is >= MinWidth and <= MaxWidth
        && frame.PixelHeight is >= MinHeight and <= MaxHeight
        && (long)frame.PixelWidth * frame.PixelHeight <= MaxPixels;
}
