/*
 * Holds the partner-logo rotation options and validates them together with their logos. Items
 * turns a null list into an empty one, so neither validation nor callers see null.
 */
namespace BelriNix.Application.Models;

public sealed record PartnerLogoRotationSettings(
    bool Enabled = false,
    int IntervalSeconds = 7,
    IReadOnlyList<PartnerLogo>? Logos = null,
    string Position = "Superior direito",
    int OpacityPercent = 100)
{
    public IReadOnlyList<PartnerLogo> Items => Logos ?? [];
    
    public PartnerLogoRotationSettings Validate()
    {
        if (IntervalSeconds is < 5 or > 300) throw new ArgumentOutOfRangeException(nameof(IntervalSeconds), "Escolha um intervalo entre 5 e 300 segundos.");
        if (Position is not ("Superior esquerdo" or "Superior direito" or "Inferior esquerdo" or "Inferior direito"))
            throw new ArgumentException("Posição da logomarca inválida.");
        if (OpacityPercent is < 10 or > 100) throw new ArgumentOutOfRangeException(nameof(OpacityPercent), "Escolha opacidade entre 10% e 100%.");
        if (Items.Count > 100) throw new ArgumentException("Use no máximo 100 logomarcas parceiras.");
        // Each logo throws on its first bad field, so one invalid logo rejects the whole set, even
        // an inactive one.
        foreach (var item in Items) item.Validate();
        // A disabled rotation may hold no active logos, but an enabled one needs at least one.
        if (Enabled && !Items.Any(logo => logo.IsActive)) throw new ArgumentException("Escolha pelo menos uma logomarca para aparecer no telão.");
        return this;
    }
}
