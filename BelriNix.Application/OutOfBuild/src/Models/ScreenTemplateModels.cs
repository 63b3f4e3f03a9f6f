/*
 * Holds a fixed catalog of named screen layout templates, each a list of elements given by a type,
 * a placement and a visibility rule. The catalog list is built once, when the static class is
 * first used, and each template's element list is a collection expression that is not rebuilt
 * afterwards.
 */
namespace BelriNix.Application.Models;

/// <summary>
/// Text defaults to null, and no catalog entry supplies it.
/// </summary>
public sealed record TemplateElementDefinition(
    TemplateElementType Type,
    TemplatePlacement Placement,
    TemplateVisibilityRule Visibility,
    string? Text = null);

/// <summary>
/// An empty Elements list is allowed, as in the first catalog entry.
/// </summary>
public sealed record ScreenTemplateDefinition(
    string Name,
    IReadOnlyList<TemplateElementDefinition> Elements);

public static class ScreenTemplateCatalog
{
    /// <summary>
    /// Entry order is the list order, with "Tela limpa" first and no elements. The same element
    /// type can appear under several names: the top-right Logo alone backs both "Logo superior
    /// direito" and "Logo fixa com área de patrocinador". Only the "Faixa com nome do patrocinador"
    /// bottom bar uses SponsorOnly; every other element uses Always.
    /// </summary>
    public static IReadOnlyList<ScreenTemplateDefinition> All { get; } =
    [
        new("Tela limpa", []),
        new("Logo superior esquerdo", [new(TemplateElementType.Logo, TemplatePlacement.TopLeft, TemplateVisibilityRule.Always)]),
        new("Logo superior direito", [new(TemplateElementType.Logo, TemplatePlacement.TopRight, TemplateVisibilityRule.Always)]),
        new("Faixa inferior", [new(TemplateElementType.BottomBar, TemplatePlacement.Bottom, TemplateVisibilityRule.Always)]),
        new("Logo com relógio", [
            new(TemplateElementType.Logo, TemplatePlacement.TopRight, TemplateVisibilityRule.Always),
            new(TemplateElementType.Clock, TemplatePlacement.BottomRight, TemplateVisibilityRule.Always)
        ]),
        new("Moldura institucional", [new(TemplateElementType.Frame, TemplatePlacement.Center, TemplateVisibilityRule.Always)]),
        new("Logo fixa com área de patrocinador", [new(TemplateElementType.Logo, TemplatePlacement.TopRight, TemplateVisibilityRule.Always)]),
        new("Faixa com nome do patrocinador", [new(TemplateElementType.BottomBar, TemplatePlacement.Bottom, TemplateVisibilityRule.SponsorOnly)]),
        new("Tela institucional NORROVIO PLAYER", [
            new(TemplateElementType.Logo, TemplatePlacement.TopRight, TemplateVisibilityRule.Always),
            new(TemplateElementType.BottomBar, TemplatePlacement.Bottom, TemplateVisibilityRule.Always),
            new(TemplateElementType.Clock, TemplatePlacement.BottomRight, TemplateVisibilityRule.Always)
        ])
    ];
}
