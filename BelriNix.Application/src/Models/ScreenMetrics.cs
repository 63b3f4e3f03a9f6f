namespace BelriNix.Application.Models;

/// <summary>Métricas físicas de um monitor.</summary>
/// <param name="DeviceName">Device do Windows, ex.: \\.\DISPLAY1.</param>
/// <param name="PixelWidth">Largura nativa em pixels.</param>
/// <param name="PixelHeight">Altura nativa em pixels.</param>
/// <param name="DpiScale">Escala de DPI; 1 = 100%.</param>
public sealed record ScreenMetrics(string DeviceName, int PixelWidth, int PixelHeight, double DpiScale = 1.0)
{
    /// <summary>Proporção largura/altura ou 0 quando a altura é inválida.</summary>
    public double AspectRatio => PixelHeight > 0 ? (double)PixelWidth / PixelHeight : 0;

    /// <summary>Orientação física do monitor.</summary>
    public ScreenOrientation Orientation => PixelWidth == PixelHeight ? ScreenOrientation.Square : PixelWidth > PixelHeight ? ScreenOrientation.Landscape : ScreenOrientation.Portrait;

    /// <summary>Valida a integridade dos valores medidos.</summary>
    /// <returns>A própria instância válida.</returns>
    public ScreenMetrics Validate() => string.IsNullOrWhiteSpace(DeviceName) || PixelWidth <= 0 || PixelHeight <= 0 || DpiScale <= 0
        ? throw new ArgumentOutOfRangeException(nameof(ScreenMetrics))
        : this;
}
