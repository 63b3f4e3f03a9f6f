/*
 * Imports a video or still image into the media library. It validates the extension, the size and,
 * for images, the file header. It then copies the file into the temporary folder, hashes the copy
 * with SHA-256 and moves it into the source folder under a new GUID name. The returned
 * ImportedMedia carries the GUID, original name, internal path, lowercase hex hash, size,
 * uppercase format label and an initial status. Staging in the temporary folder keeps a failed
 * copy or hash from leaving a partial file in the source folder.
 */
using System.Security.Cryptography;
using BelriNix.Application.Abstractions;

namespace BelriNix.Infrastructure.Media;

/// <summary>Valida a mídia localmente e a copia para a biblioteca interna.</summary>
public sealed class MediaImportService : IMediaImportService
{
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    { ".mp4", ".mov", ".avi", ".mkv", ".webm" };

    private readonly MediaLibraryPaths _paths;
    private readonly long _maximumBytes;

    /// <summary>
    /// The default limit is 1024 * 1024 * 1024 bytes, that is 1 GiB.
    /// </summary>
    public MediaImportService(MediaLibraryPaths paths, long maximumBytes = 1024L * 1024 * 1024)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _maximumBytes = maximumBytes;
    }

    public async Task<ImportedMedia> ImportAsync(string sourcePath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            throw new FileNotFoundException("O arquivo selecionado não foi encontrado.", sourcePath);

        var extension = Path.GetExtension(sourcePath);
        var isImage = BelriNix.Application.Services.SponsorMedia.IsStillImage(sourcePath);
        // A file is accepted if its extension is in the video list or if SponsorMedia.IsStillImage
        // accepts the path.
        if (!Extensions.Contains(extension) && !isImage)
            throw new InvalidOperationException("Formato não aceito. Use MP4, MOV, AVI, MKV, WEBM, JPG ou PNG.");

        var info = new FileInfo(sourcePath);
        if (info.Length == 0)
            throw new InvalidOperationException("O arquivo selecionado está vazio.");

        if (info.Length > _maximumBytes)
            throw new InvalidOperationException("O arquivo excede o tamanho permitido.");

        if (isImage)
        {
            // Images also have their own 40 MB ceiling, checked after the general limit, so the
            // smaller of the two applies.
            if (info.Length > 40L * 1024 * 1024)
                throw new InvalidOperationException("A imagem deve ter até 40 MB.");
            var header = new byte[12];
            await using var image = File.OpenRead(sourcePath);
            // Reading fewer than 8 bytes counts as invalid before HasImageHeader inspects the
            // 12-byte buffer.
            if (await image.ReadAsync(header, cancellationToken) < 8 || !BelriNix.Application.Services.SponsorMedia.HasImageHeader(header))
                throw new InvalidOperationException("Selecione uma imagem JPG ou PNG válida.");
        }

        _paths.EnsureExists();
        var id = Guid.NewGuid();
        var temporaryPath = Path.Combine(_paths.Temporary, $"{id:N}{extension.ToLowerInvariant()}");
        var internalPath = Path.Combine(_paths.Source, $"{id:N}{extension.ToLowerInvariant()}");

        try
        {
            await using (var input = File.OpenRead(sourcePath))
            await using (var output = File.Create(temporaryPath))
                await input.CopyToAsync(output, cancellationToken);

            string hash;
            await using (var checksumStream = File.OpenRead(temporaryPath))
            {
                // The hash is taken from the copied file rather than the source, so it describes
                // exactly the bytes kept in the library.
                var checksum = await SHA256.HashDataAsync(checksumStream, cancellationToken);
                hash = Convert.ToHexString(checksum).ToLowerInvariant();
            }

            File.Move(temporaryPath, internalPath);
            var metadata = new ImportedMedia(id, Path.GetFileName(sourcePath), internalPath, hash, info.Length, extension.TrimStart('.').ToUpperInvariant(), "Aguardando processamento");
            return metadata;
        }
        catch
        {
            // On any failure, including cancellation, the temporary copy is removed and the
            // original exception is rethrown.
            if (File.Exists(temporaryPath))
                File.Delete(temporaryPath);

            throw;
        }
    }
}
