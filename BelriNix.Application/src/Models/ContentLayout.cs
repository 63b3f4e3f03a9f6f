namespace BelriNix.Application.Models;

/// <summary>Como um conteúdo é posicionado no monitor.</summary>
/// <param name="FillMode">Estratégia espacial.</param>
/// <param name="Focus">Posição usada quando há recorte.</param>
/// <param name="CustomFocusX">Foco horizontal de 0 a 1.</param>
/// <param name="CustomFocusY">Foco vertical de 0 a 1.</param>
public sealed record ContentLayout(ScreenFillMode FillMode, CropFocus Focus = CropFocus.Center, double CustomFocusX = .5, double CustomFocusY = .5)
{
    /// <summary>Valida os limites do foco customizado.</summary>
    /// <returns>A própria configuração válida.</returns>
    public ContentLayout Validate() => CustomFocusX is < 0 or > 1 || CustomFocusY is < 0 or > 1
        ? throw new ArgumentOutOfRangeException(nameof(CustomFocusX))
        : this;
}
