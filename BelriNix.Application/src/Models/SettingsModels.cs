/*
 * Holds immutable settings records for the template video area, partner logos and their rotation,
 * each built with defaults through its primary constructor. Every Validate method throws
 * ArgumentException or ArgumentOutOfRangeException on the first failing rule and otherwise returns
 * the same instance, so a call can be chained onto construction. Rotation validation checks its
 * own fields, then the logo count, then calls Validate on each logo, then the enabled rule.
 */
namespace BelriNix.Application.Models;

/// <summary>
/// Viewport values are fractions of the frame; the default X and width add up to exactly 1.0
/// (0.203125 + 0.796875), which is right at the limit the X + width check allows.
/// </summary>
public sealed record TemplateVideoViewportSettings(
    double ViewportX = 20.3125d / 100d,
    double ViewportY = 0d,
    double ViewportWidth = 79.6875d / 100d,
    double ViewportHeight = 0.7768518518518519d,
    double OverlapLeft = 0d,
    double OverlapTop = 0d,
    double OverlapRight = 0d,
    double OverlapBottom = 0d,
    int BlackRemovalThreshold = 4,
    int BlackRemovalFeather = 12,
    string PerformanceMode = "Automático")
{
    public static TemplateVideoViewportSettings Default { get; } = new();
    public static IReadOnlyList<string> PerformanceModes { get; } = ["Automático", "Econômico", "Qualidade máxima"];

    public TemplateVideoViewportSettings Validate()
    {
        // All geometry failures share one exception naming ViewportWidth; for example, X 0.5 with
        // width 0.6 sums to 1.1 and throws, and each overlap must stay within 0 to 0.1.
        if (ViewportX is < 0d or > 1d ||
            ViewportY is < 0d or > 1d ||
            ViewportWidth is <= 0d or > 1d ||
            ViewportHeight is <= 0d or > 1d ||
            ViewportX + ViewportWidth > 1d ||
            ViewportY + ViewportHeight > 1d ||
            OverlapLeft is < 0d or > 0.1d ||
            OverlapTop is < 0d or > 0.1d ||
            OverlapRight is < 0d or > 0.1d ||
            OverlapBottom is < 0d or > 0.1d)
        {
            throw new ArgumentOutOfRangeException(nameof(ViewportWidth), "A área global do vídeo durante os templates é inválida.");
        }

        if (BlackRemovalThreshold is < 0 or > 32 || BlackRemovalFeather is < 0 or > 64)
        {
            throw new ArgumentOutOfRangeException(nameof(BlackRemovalThreshold), "A remoção do fundo preto deve ficar entre 0 e 32, com suavização entre 0 e 64.");
        }

        // Ordinal comparison means only an exact, accented, case-matching entry passes, so
        // "automático" is rejected.
        if (!PerformanceModes.Contains(PerformanceMode, StringComparer.Ordinal))
        {
            throw new ArgumentException("Selecione um modo de desempenho válido para os templates.", nameof(PerformanceMode));
        }

        return this;
    }
}

public sealed record PartnerLogo(
    Guid Id,
    string Name,
    string ImagePath,
    bool IsActive = true,
    int DurationSeconds = 7,
    string Transition = "Fade",
    string ClientName = "Sem cliente")
{
    public PartnerLogo Validate()
    {
        // A default Guid is rejected, so callers must assign a real identifier before validating.
        if (Id == Guid.Empty)
        {
            throw new ArgumentException("A logomarca parceira precisa de identificação.");
        }

        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 100)
        {
            throw new ArgumentException("Informe um nome de até 100 caracteres.");
        }

        if (string.IsNullOrWhiteSpace(ClientName) || ClientName.Length > 120)
        {
            throw new ArgumentException("Informe o cliente da logomarca.");
        }

        // The file must exist on disk when Validate runs, so a logo whose image was moved or
        // deleted fails later validations.
        if (string.IsNullOrWhiteSpace(ImagePath) || !File.Exists(ImagePath))
        {
            throw new ArgumentException("O arquivo da logomarca parceira não foi encontrado.");
        }

        if (DurationSeconds is < 2 or > 300)
        {
            throw new ArgumentOutOfRangeException(nameof(DurationSeconds), "Escolha duração entre 2 e 300 segundos.");
        }

        // The constant pattern is case-sensitive; "fade" fails.
        if (Transition is not ("Fade" or "Slide" or "Zoom" or "Instant"))
        {
            throw new ArgumentException("Transição da logomarca inválida.");
        }

        return this;
    }
}

public sealed record PartnerLogoRotationSettings(
    bool Enabled = false,
    int IntervalSeconds = 7,
    IReadOnlyList<PartnerLogo>? Logos = null,
    string Position = "Superior direito",
    int OpacityPercent = 100)
{
    /// <summary>
    /// Normalizes a null Logos list to an empty array so counting and iteration never see null.
    /// </summary>
    public IReadOnlyList<PartnerLogo> Items => Logos ?? Array.Empty<PartnerLogo>();

    public PartnerLogoRotationSettings Validate()
    {
        if (IntervalSeconds is < 5 or > 300)
        {
            throw new ArgumentOutOfRangeException(nameof(IntervalSeconds), "Escolha um intervalo entre 5 e 300 segundos.");
        }

        if (Position is not ("Superior esquerdo" or "Superior direito" or "Inferior esquerdo" or "Inferior direito"))
        {
            throw new ArgumentException("Posição da logomarca inválida.");
        }

        if (OpacityPercent is < 10 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(OpacityPercent), "Escolha opacidade entre 10% e 100%.");
        }

        // The count cap is checked before any per-logo validation, so an oversized list fails
        // without touching files.
        if (Items.Count > 100)
        {
            throw new ArgumentException("Use no máximo 100 logomarcas parceiras.");
        }

        foreach (var logo in Items)
        {
            // The first invalid logo's exception propagates and stops validation; the returned
            // instance is not used.
            logo.Validate();
        }

        // Only an enabled rotation needs an active logo, so a disabled one may have an empty or
        // fully inactive list.
        if (Enabled && !Items.Any(logo => logo.IsActive))
        {
            throw new ArgumentException("Escolha pelo menos uma logomarca para aparecer no telão.");
        }

        return this;
    }
}
