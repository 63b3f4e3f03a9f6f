/*
 * Runs a local FFmpeg executable to re-encode a video to H.264 yuv420p without audio. The picture
 * is fitted to 1920x1080 with padding, and the metadata is moved to the front of the file. The
 * conversion counts as successful only if the process exits with code 0 and leaves a non-empty
 * output file. Progress is reported only as 0 at the start and 1 at the end.
 */
using System.Diagnostics;
using BelriNix.Application.Abstractions;

namespace BelriNix.Infrastructure.Media;

/// <summary>Converte vídeos com FFmpeg local; nenhum arquivo é enviado para a internet.</summary>
public sealed class FfmpegMediaConversionService : IMediaConversionService
{
    private readonly string _ffmpegPath;

    public FfmpegMediaConversionService(string ffmpegPath) => _ffmpegPath = ffmpegPath ?? throw new ArgumentNullException(nameof(ffmpegPath));

    public async Task ConvertAsync(string inputPath, string outputPath, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        if (!File.Exists(_ffmpegPath))
            throw new FileNotFoundException("FFmpeg não foi encontrado. Peça ao administrador para configurar o programa.", _ffmpegPath);

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = _ffmpegPath,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            },
        };
        // ArgumentList passes each argument separately, so paths with spaces need no quoting; "-y"
        // lets FFmpeg overwrite an existing output without prompting.
        process.StartInfo.ArgumentList.Add("-y");
        process.StartInfo.ArgumentList.Add("-i");
        process.StartInfo.ArgumentList.Add(inputPath);
        process.StartInfo.ArgumentList.Add("-vf");
        // Scales to fit inside 1920x1080 keeping the aspect ratio, centres the picture with
        // padding and sets square pixels. Example: 1280x1024 becomes 1350x1080 with 285-pixel bars
        // on each side.
        process.StartInfo.ArgumentList.Add("scale=1920:1080:force_original_aspect_ratio=decrease,pad=1920:1080:(ow-iw)/2:(oh-ih)/2,setsar=1");
        process.StartInfo.ArgumentList.Add("-c:v");
        process.StartInfo.ArgumentList.Add("libx264");
        process.StartInfo.ArgumentList.Add("-pix_fmt");
        process.StartInfo.ArgumentList.Add("yuv420p");
        process.StartInfo.ArgumentList.Add("-an");
        process.StartInfo.ArgumentList.Add("-movflags");
        process.StartInfo.ArgumentList.Add("+faststart");
        process.StartInfo.ArgumentList.Add(outputPath);
        process.Start();
        // Both redirected streams are drained asynchronously so FFmpeg cannot block on a full pipe
        // while the code waits for it to exit.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        progress?.Report(0);
        // After five minutes, or on cancellation, the wait throws and the process is killed here.
        try
        {
            await process.WaitForExitAsync(cancellationToken).WaitAsync(TimeSpan.FromMinutes(5), cancellationToken);
        }
        catch
        {
            // Kill throws InvalidOperationException if the process has already exited; that is
            // ignored so the timeout or cancellation exception is what gets rethrown.
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            throw;
        }
        // Also rejects a zero exit code that produced a missing or empty file.
        if (process.ExitCode != 0 || !File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
            throw new InvalidOperationException("Não foi possível converter o vídeo.");
        progress?.Report(1);
    }
}
