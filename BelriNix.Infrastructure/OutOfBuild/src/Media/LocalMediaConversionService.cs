/*
 * Converts a video in one of two ways. If the configured FFmpeg executable exists, it delegates to
 * FfmpegMediaConversionService. Otherwise it copies an input with an .mp4 extension byte for byte
 * to the output, reporting progress 0 before the copy and 1 after it.
 */
using BelriNix.Application.Abstractions;

namespace BelriNix.Infrastructure.Media;

/// <summary>Converte localmente. FFmpeg é usado quando disponível; sem ele só aceita MP4 já reproduzível.</summary>
public sealed class LocalMediaConversionService : IMediaConversionService
{
    private readonly string? _ffmpegPath;

    public LocalMediaConversionService(string? ffmpegPath) => _ffmpegPath = ffmpegPath;

    public async Task ConvertAsync(string inputPath, string outputPath, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(_ffmpegPath) && File.Exists(_ffmpegPath))
        {
            await new FfmpegMediaConversionService(_ffmpegPath).ConvertAsync(inputPath, outputPath, progress, cancellationToken);
            return;
        }

        // Only the extension is checked here; any other format throws because nothing can convert
        // it without FFmpeg.
        if (!Path.GetExtension(inputPath).Equals(".mp4", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("FFmpeg não está configurado. Arquivos MOV, AVI, MKV e WEBM precisam dele para conversão.");

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        progress?.Report(0);
        await using var source = File.OpenRead(inputPath);
        await using var target = File.Create(outputPath);
        await source.CopyToAsync(target, cancellationToken);
        progress?.Report(1);
    }
}
