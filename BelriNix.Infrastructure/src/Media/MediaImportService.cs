/*
 * Imports a video into the media library. It first checks existence, extension, size and a header
 * signature. It then copies the file into the temporary folder, hashes the copy with SHA-256, and
 * moves it into the source folder under a GUID name. The result carries the GUID, original name,
 * internal path, lowercase hex hash, byte size, uppercase format and an initial status text.
 */
using System.Security.Cryptography;
using BelriNix.Application.Abstractions;
namespace BelriNix.Infrastructure.Media;
/// <summary>
/// maximumBytes defaults to 1 GiB (1,073,741,824 bytes); larger files are rejected, and so are
/// empty ones.
/// </summary>
public sealed class MediaImportService(MediaLibraryPaths paths,long maximumBytes=1_073_741_824):IMediaImportService
{
    private static readonly HashSet<string> Extensions=new(StringComparer.OrdinalIgnoreCase){".mp4",".mov",".avi",".mkv",".webm"};
    private readonly MediaLibraryPaths _paths=paths??throw new ArgumentNullException(nameof(paths));
    public async Task<ImportedMedia> ImportAsync(string sourcePath,CancellationToken cancellationToken){
        if(string.IsNullOrWhiteSpace(sourcePath)||!File.Exists(sourcePath))throw new FileNotFoundException("O arquivo selecionado não foi encontrado.",sourcePath);
        var extension=Path.GetExtension(sourcePath);
        if(!Extensions.Contains(extension))throw new InvalidOperationException("Formato não aceito. Use MP4, MOV, AVI, MKV ou WebM.");
        var info=new FileInfo(sourcePath);if(info.Length==0)throw new InvalidOperationException("O arquivo selecionado está vazio.");
        if(info.Length>maximumBytes)throw new InvalidOperationException("O arquivo excede o tamanho permitido.");
        await ValidateVideoSignatureAsync(sourcePath,extension,cancellationToken);
        _paths.EnsureExists();
        var id=Guid.NewGuid();
        var temporaryPath=Path.Combine(_paths.Temporary,$"{id:N}{extension.ToLowerInvariant()}");
        var internalPath=Path.Combine(_paths.Source,$"{id:N}{extension.ToLowerInvariant()}");
        // On any failure, including cancellation, the partial temporary file is deleted and the
        // exception is rethrown.
        try{
            await using(var input=File.OpenRead(sourcePath)){await using var output=File.Create(temporaryPath);await input.CopyToAsync(output,cancellationToken);}
            // The hash is taken from the copy rather than the source, so it describes the bytes
            // that are actually stored.
            string hash;await using(var input=File.OpenRead(temporaryPath)){var bytes=await SHA256.HashDataAsync(input,cancellationToken);hash=Convert.ToHexString(bytes).ToLowerInvariant();}
            // The file appears under Source only after copying and hashing have both succeeded.
            File.Move(temporaryPath,internalPath);
            return new(id,Path.GetFileName(sourcePath),internalPath,hash,info.Length,extension.TrimStart('.').ToUpperInvariant(),"Aguardando processamento");
        }catch{if(File.Exists(temporaryPath))File.Delete(temporaryPath);throw;}
    }
    private static async Task ValidateVideoSignatureAsync(string path,string extension,CancellationToken cancellationToken){
        var header=new byte[12];
        await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,4096,FileOptions.Asynchronous|FileOptions.SequentialScan);
        var read=await stream.ReadAsync(header,cancellationToken);
        // Only the first 12 bytes are read. MP4 and MOV need "ftyp" at offset 4, AVI needs "RIFF"
        // at 0 and "AVI " at 8, and MKV and WebM need a fixed four-byte signature at 0.
        var valid=extension.ToLowerInvariant() switch
        {
            ".mp4" or ".mov" => read>=12&&header.AsSpan(4,4).SequenceEqual("ftyp"u8),
            ".avi" => read>=12&&header.AsSpan(0,4).SequenceEqual("RIFF"u8)&&header.AsSpan(8,4).SequenceEqual("AVI "u8),
            ".mkv" or ".webm" => read>=4&&header.AsSpan(0,4).SequenceEqual(new byte[]{0x1A,0x45,0xDF,0xA3}),
            _ => false,
        };
        if(!valid)throw new InvalidOperationException($"O conteúdo do arquivo não corresponde a um vídeo {extension.TrimStart('.').ToUpperInvariant()} válido.");
    }
}
