namespace BelriNix.Application.Models;

/// <summary>
/// One template play with the template and client names resolved for the reports.
/// </summary>
public sealed record TemplatePlaybackListItem(
    TemplatePlaybackRecord Record,
    string TemplateName,
    string ClientName);
