/*
 * Mirrors the viewport position and size of a template window between a remote form and
 * TemplateWindowSettings, in both directions.
 */
namespace BelriNix.Application.Models;

public sealed record RemoteTemplateWindowSettings(double ViewportX, double ViewportY, double ViewportWidth, double ViewportHeight)
{
    /// <summary>
    /// Runs the built model through Validate, so bad remote values fail here.
    /// </summary>
    public TemplateWindowSettings ToModel() => new TemplateWindowSettings(ViewportX, ViewportY, ViewportWidth, ViewportHeight).Validate();

    public static RemoteTemplateWindowSettings FromModel(TemplateWindowSettings value) => new(
        value.ViewportX,
        value.ViewportY,
        value.ViewportWidth,
        value.ViewportHeight);
}
