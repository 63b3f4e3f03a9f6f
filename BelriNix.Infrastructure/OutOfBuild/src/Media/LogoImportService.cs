/*
 * Copies an image into a "logos" folder under the given root. It checks the extension against a
 * fixed list and requires a size above zero and at most 20 MB. The file is stored under a fresh
 * GUID name, and the method returns the GUID, the original file name and the stored path.
 */
using BelriNix.Application.Abstractions;

namespace BelriNix.Infrastructure.Media;

/// <summary>Copia logomarcas para a biblioteca interna com nomes neutros e GUID.</summary>
public sealed class LogoImportService : ILogoImportService
{
    private static readonly HashSet<string> Allowed = new(StringComparer.OrdinalIgnoreCase)
    { ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif", ".tif", ".tiff" };

    private readonly string _directory;

    public LogoImportService(string root) => _directory = Path.Combine(root, "logos");

    public async Task<ImportedLogo> ImportAsync(string sourcePath, CancellationToken cancellationToken)
    {
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("A logomarca não foi encontrada.", sourcePath);
        var extension = Path.GetExtension(sourcePath);
        if (!Allowed.Contains(extension)) throw new InvalidOperationException("Use PNG, JPG, JPEG, WEBP, BMP, GIF, TIF ou TIFF.");
        var info = new FileInfo(sourcePath);
        // 20L * 1024 * 1024 = 20,971,520 bytes; the L suffix keeps the product in long arithmetic.
        if (info.Length == 0 || info.Length > 20L * 1024 * 1024) throw new InvalidOperationException("A logomarca está vazia ou excede 20 MB.");
        Directory.CreateDirectory(_directory);
        var id = Guid.NewGuid();
        // The "N" format gives 32 hex digits with no hyphens, so "Logo.PNG" is stored as that GUID
        // plus ".png" and the source name never reaches the stored path.
        var destination = Path.Combine(_directory, $"{id:N}{extension.ToLowerInvariant()}");
        await using var input = File.OpenRead(sourcePath);
        await using var output = File.Create(destination);
        await input.CopyToAsync(output, cancellationToken);
        return new ImportedLogo(id, Path.GetFileName(sourcePath), destination);
    }
}
