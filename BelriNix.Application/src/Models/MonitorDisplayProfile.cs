/*
 * Holds a monitor's presentation settings: its screen metrics, safe-area margin, logo and message
 * sizing, and a per-content-type layout map that falls back to the shared defaults when none is
 * given. Validate checks all of these and throws ArgumentOutOfRangeException on the first failure.
 */
namespace BelriNix.Application.Models;

/// <summary>Perfil de apresentação de um monitor conhecido.</summary>
public sealed record MonitorDisplayProfile(ScreenMetrics Metrics, double SafeAreaPercent = 5, IReadOnlyDictionary<DisplayContentType, ContentLayout>? Layouts = null, string LogoPlacement = "Superior direito", double LogoSizePercent = 18, double MessageScalePercent = 100)
{
    /// <summary>Layouts padrão sem configuração.</summary>
    public static IReadOnlyDictionary<DisplayContentType, ContentLayout> Defaults { get; } = new Dictionary<DisplayContentType, ContentLayout>
    {
        [DisplayContentType.YouTube] = new(ScreenFillMode.UniformToFill),
        [DisplayContentType.Sponsor] = new(ScreenFillMode.Uniform),
        [DisplayContentType.LocalVideo] = new(ScreenFillMode.UniformToFill),
        [DisplayContentType.Image] = new(ScreenFillMode.Uniform),
        [DisplayContentType.Institutional] = new(ScreenFillMode.UniformToFill),
        [DisplayContentType.SpecialMessage] = new(ScreenFillMode.Uniform)
    };

    /// <summary>Layouts efetivos, nunca nulos.</summary>
    public IReadOnlyDictionary<DisplayContentType, ContentLayout> EffectiveLayouts => Layouts ?? Defaults;

    /// <summary>Valida métricas, área segura e ajustes operacionais.</summary>
    /// <returns>O próprio perfil válido.</returns>
    public MonitorDisplayProfile Validate()
    {
        Metrics.Validate();
        // Ranges are safe area 0–20 (the same range DisplayLayoutCalculator.SafeArea accepts),
        // logo 5–40 and message scale 50–200; any breach reports SafeAreaPercent as the parameter
        // name.
        if (SafeAreaPercent is < 0 or > 20 || LogoSizePercent is < 5 or > 40 || MessageScalePercent is < 50 or > 200)
            throw new ArgumentOutOfRangeException(nameof(SafeAreaPercent));

        // When Layouts is null the defaults are checked; an empty supplied map passes with nothing
        // checked.
        foreach (var layout in EffectiveLayouts.Values)
            layout.Validate();

        return this;
    }
}
