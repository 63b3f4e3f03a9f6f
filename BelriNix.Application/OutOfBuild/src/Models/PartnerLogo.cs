/*
 * Describes one partner logo in the rotation and checks its fields. Validate throws on the first
 * bad field and otherwise returns the same instance, so it can be chained after construction.
 */
namespace BelriNix.Application.Models;

public sealed record PartnerLogo(
    Guid Id,
    string Name,
    string ImagePath,
    bool IsActive = true,
    int DurationSeconds = 7,
    string Transition = "Fade")
{
    public PartnerLogo Validate()
    {
        if (Id == Guid.Empty) throw new ArgumentException("A logomarca parceira precisa de identificação.");
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 100) throw new ArgumentException("Informe um nome de até 100 caracteres.");
        // File.Exists also returns false for paths that cannot be accessed, so such logos fail
        // here.
        if (string.IsNullOrWhiteSpace(ImagePath) || !File.Exists(ImagePath))
            throw new ArgumentException("O arquivo da logomarca parceira não foi encontrado.");
        // Bounds are inclusive: 2 and 300 pass, while 1 and 301 throw.
        if (DurationSeconds is < 2 or > 300) throw new ArgumentOutOfRangeException(nameof(DurationSeconds),
            "Escolha duração entre 2 e 300 segundos.");
        if (Transition is not ("Fade" or "Slide" or "Zoom" or "Instant")) throw new ArgumentException("Transição da logomarca inválida.");
        return this;
    }
}
