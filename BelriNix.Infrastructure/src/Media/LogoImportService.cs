/*
 * Copies an image into a logos folder under a new GUID file name, after checking that the file
 * exists, has an allowed extension, and is between 1 byte and 20 MB.
 */
using BelriNix.Application.Abstractions;
namespace BelriNix.Infrastructure.Media;
public sealed class LogoImportService : ILogoImportService
{
    private static readonly HashSet<string> Allowed = new(StringComparer.OrdinalIgnoreCase){".png",".jpg",".jpeg",".webp",".bmp",".gif",".tif",".tiff"};
    private readonly string _directory; public LogoImportService(string root)=>_directory=Path.Combine(root,"logos");
    public async Task<ImportedLogo> ImportAsync(string sourcePath,CancellationToken cancellationToken){
        if(!File.Exists(sourcePath))throw new FileNotFoundException("A logomarca não foi encontrada.",sourcePath);
        var extension=Path.GetExtension(sourcePath);if(!Allowed.Contains(extension))throw new InvalidOperationException("Use PNG, JPG, JPEG, WEBP, BMP, GIF, TIF ou TIFF.");
        var info=new FileInfo(sourcePath);if(info.Length==0||info.Length>20*1024*1024)throw new InvalidOperationException("A logomarca está vazia ou excede 20 MB.");
        // The stored name keeps only the GUID and the lowercased extension, so importing the same
        // file twice never collides; the original file name is returned separately.
        Directory.CreateDirectory(_directory);var id=Guid.NewGuid();var destination=Path.Combine(_directory,$"{id:N}{extension.ToLowerInvariant()}");
        await using var input=File.OpenRead(sourcePath);await using var output=File.Create(destination);await input.CopyToAsync(output,cancellationToken);
        return new(id,Path.GetFileName(sourcePath),destination);
    }
}
