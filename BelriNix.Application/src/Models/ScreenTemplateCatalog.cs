/*
 * Holds a fixed, ordered catalog of named screen templates, built once by a static initializer and
 * exposed read-only. Each template is a list of overlay elements, and each element pairs an
 * element type with a screen placement and a visibility rule.
 */
namespace BelriNix.Application.Models;

using System.Collections.Generic;

/// <summary>
/// Elements may be empty, as in the first catalog entry.
/// </summary>
public sealed record ScreenTemplateDefinition(
    string Name,
    IReadOnlyList<TemplateElementDefinition> Elements);

public static class ScreenTemplateCatalog
{
    /// <summary>
    /// There are nine entries. "Logo superior direito" and "Logo fixa com área de patrocinador"
    /// have identical elements and differ only by name. "Faixa com nome do patrocinador" is the
    /// only entry using SponsorOnly, and every other element uses Always.
    /// </summary>
    public static IReadOnlyList<ScreenTemplateDefinition> All { get; } =
    [
        new("Tela limpa", []),
        new("Logo superior esquerdo", [
            new(TemplateElementType.Logo, TemplatePlacement.TopLeft, TemplateVisibilityRule.Always)]),
        new("Logo superior direito", [
            new(TemplateElementType.Logo, TemplatePlacement.TopRight, TemplateVisibilityRule.Always)]),
        new("Faixa inferior", [
            new(TemplateElementType.BottomBar, TemplatePlacement.Bottom, TemplateVisibilityRule.Always)]),
        new("Logo com relógio", [
            new(TemplateElementType.Logo, TemplatePlacement.TopRight, TemplateVisibilityRule.Always),
            new(TemplateElementType.Clock, TemplatePlacement.BottomRight, TemplateVisibilityRule.Always)]),
        new("Moldura institucional", [
            new(TemplateElementType.Frame, TemplatePlacement.Center, TemplateVisibilityRule.Always)]),
        new("Logo fixa com área de patrocinador", [
            new(TemplateElementType.Logo, TemplatePlacement.TopRight, TemplateVisibilityRule.Always)]),
        new("Faixa com nome do patrocinador", [
            new(TemplateElementType.BottomBar, TemplatePlacement.Bottom, TemplateVisibilityRule.SponsorOnly)]),
        new("Tela institucional NORROVIO PLAYER", [
            new(TemplateElementType.Logo, TemplatePlacement.TopRight, TemplateVisibilityRule.Always),
            new(TemplateElementType.BottomBar, TemplatePlacement.Bottom, TemplateVisibilityRule.Always),
            new(TemplateElementType.Clock, TemplatePlacement.BottomRight, TemplateVisibilityRule.Always)])
    ];
}
