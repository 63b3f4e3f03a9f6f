/*
 * Holds one logo overlay setup as an immutable record whose defaults form a complete, valid
 * configuration, along with fixed option lists an editor can offer. Validate checks the numeric
 * fields against their allowed ranges and returns the same instance, so a caller can build and
 * check a setup in one expression.
 */
using System;

namespace BelriNix.Application.Models;

/// <summary>
/// Every default falls inside Validate's ranges: position 0.85 and 0.12 within 0..1, size 18 within
/// 5..40, opacity 80 within 10..100, and an effect interval of 4, above the minimum of 2. The
/// string parameters default to labels from the lists below, such as "Normal" from Speeds and
/// "Sempre" from VisibilityModes.
/// </summary>
public sealed record LogoPresentationSettings(
    string LogoId = "complete",
    LogoPositionMode PositionMode = LogoPositionMode.TopRight,
    double PositionX = 0.85,
    double PositionY = 0.12,
    double SizePercent = 18,
    double OpacityPercent = 80,
    LogoMovementType MovementType = LogoMovementType.None,
    string MovementSpeed = "Normal",
    string MovementDirection = "Automática",
    LogoEffectType EffectType = LogoEffectType.None,
    int EffectIntervalSeconds = 4,
    string VisibilityMode = "Sempre",
    int DisplayDurationSeconds = 0,
    int RepeatIntervalSeconds = 0,
    bool IsEnabled = true)
{
    /// <summary>
    /// The choices the personalization editor lists: logo variants as BrandOverlayWindow reads them,
    /// and the Portuguese labels that PersonalizationViewModel maps to the enums and BrandOverlayWindow
    /// compares.
    /// </summary>
    public static IReadOnlyList<string> LogoIds { get; } = ["complete", "light", "dark", "symbol", "reduced"];
    public static IReadOnlyList<string> Movements { get; } =
        ["Sem movimento", "Entrada suave", "Deslizar horizontal", "Deslizar vertical", "Flutuar", "Atravessar a tela", "Quicar", "Aparecer e desaparecer", "Pulsar"];
    public static IReadOnlyList<string> Effects { get; } =
        ["Sem efeito", "Piscar suave", "Pulso de opacidade", "Pulso de escala", "Brilho suave", "Rotação suave", "Aparecer", "Desaparecer", "Balançar"];
    public static IReadOnlyList<string> Speeds { get; } = ["Lenta", "Normal", "Rápida"];
    public static IReadOnlyList<string> MovementDirections { get; } =
        ["Automática", "Esquerda para direita", "Direita para esquerda", "Cima para baixo", "Baixo para cima"];
    public static IReadOnlyList<string> VisibilityModes { get; } = ["Sempre", "Temporizada"];

    /// <summary>
    /// All bounds are inclusive: a SizePercent of 5 or 40 passes while 4.9 throws, and an
    /// EffectIntervalSeconds of 2 passes while 1 throws.
    /// </summary>
    public LogoPresentationSettings Validate()
    {
        if (PositionX < 0 || PositionX > 1 || PositionY < 0 || PositionY > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(PositionX));
        }

        if (SizePercent is < 5 or > 40)
        {
            throw new ArgumentOutOfRangeException(nameof(SizePercent));
        }

        if (OpacityPercent is < 10 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(OpacityPercent));
        }

        if (EffectIntervalSeconds < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(EffectIntervalSeconds));
        }

        return this;
    }
}
