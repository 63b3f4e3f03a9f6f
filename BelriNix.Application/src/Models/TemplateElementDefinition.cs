/*
 * Describes one template element by its type, placement, visibility rule and optional text.
 */
namespace BelriNix.Application.Models;

public sealed record TemplateElementDefinition(
    TemplateElementType Type,
    TemplatePlacement Placement,
    TemplateVisibilityRule Visibility,
    string? Text = null);
