/*
 * Converts a video with FFmpeg when the configured executable exists. Otherwise it accepts only
 * MP4 input, copies it byte for byte to the output path, and reports progress as 0 and then 1.
 */
using BelriNix.Application.Abstractions;

namespace BelriNix.Infrastructure.Media;

public sealed class LocalMediaConversionService : IMediaConversionService
{
    private readonly string _ffmpegPath;
    public LocalMediaConversionService(string ffmpegPath) => _ffmpegPath = ffmpegPath;

    public async Task ConvertAsync(string inputPath, string outputPath, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(_ffmpegPath) && File.Exists(_ffmpegPath))
        {
            await new FfmpegMediaConversionService(_ffmpegPath).ConvertAsync(inputPath, outputPath, progress, cancellationToken);
            return;
        }
        // Any other extension fails here because a plain copy cannot change the container format.
        if (!Path.GetExtension(inputPath).Equals(".mp4", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("FFmpeg não está configurado. Arquivos MOV, AVI, MKV e WEBM precisam dele para conversão.");
        // The output folder is created first so that File.Create does not fail on a missing
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        progress?.Report(0);
        await using var source = File.OpenRead(inputPath);
        await using var target = File.Create(outputPath);
        await source.CopyToAsync(target, cancellationToken);
        progress?.Report(1);
    }
}
