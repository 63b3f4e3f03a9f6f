namespace BelriNix.Application.Models;

/// <summary>Projeta uma cena para a resolução real de uma tela física.</summary>
public static class DisplaySceneProjector
{
    /// <summary>Calcula posição de cena e logotipo para um monitor.</summary>
    /// <param name="scene">Cena já validada.</param>
    /// <param name="targetWidth">Largura real da tela em pixels.</param>
    /// <param name="targetHeight">Altura real da tela em pixels.</param>
    /// <returns>Projeção em pixels inteiros.</returns>
    public static SceneProjection Project(DisplayScene scene, double targetWidth, double targetHeight)
    {
        scene.Validate();
        var canvas = DisplayLayoutCalculator.Place(
            (int)Math.Round(targetWidth),
            (int)Math.Round(targetHeight),
            (int)Math.Round(scene.LogicalWidth),
            (int)Math.Round(scene.LogicalHeight),
            scene.Layout);
        // The safe area is relative to the canvas, so the canvas offset is added back when the
        // logo is placed.
        var safeArea = DisplayLayoutCalculator.SafeArea(
            (int)Math.Round(canvas.Width),
            (int)Math.Round(canvas.Height),
            scene.SafeAreaPercent);
        // Logo is a square whose side is a percentage of the canvas width, e.g. 10 on a 1920-wide
        // canvas gives 192 px.
        var size = canvas.Width * scene.Logo.SizePercent / 100d;
        // PositionX and PositionY scale the free space left in the safe area, so 0 puts the logo
        // at the start and 1 at the far edge; Math.Max keeps the offset at zero when the logo is
        // larger than the safe area.
        var logo = new LayoutRect(
            canvas.X + safeArea.X + (scene.Logo.PositionX * Math.Max(0, safeArea.Width - size)),
            canvas.Y + safeArea.Y + (scene.Logo.PositionY * Math.Max(0, safeArea.Height - size)),
            size,
            size);
        return new SceneProjection(canvas, logo);
    }
}

/// <summary>Resultado da projeção de uma cena.</summary>
/// <param name="Canvas">Área útil da tela.</param>
/// <param name="Logo">Retângulo do logotipo.</param>
public sealed record SceneProjection(LayoutRect Canvas, LayoutRect Logo);
