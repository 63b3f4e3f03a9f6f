namespace BelriNix.Player.Windows.SponsorPlayback;

/// <summary>Resultado de validação de um vídeo antes de entregar o caminho ao reprodutor.</summary>
public sealed record SponsorValidationResult(bool IsValid, string? Path, string? ErrorCode)
{
    /// <summary>
    /// Only a successful result carries a path; a failed one carries only its error code.
    /// </summary>
    public static SponsorValidationResult Success(string path) => new(true, path, null);
    public static SponsorValidationResult Fail(string errorCode) => new(false, null, errorCode);
}
