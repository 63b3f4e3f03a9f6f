namespace BelriNix.Application.Models;

/// <summary>
/// The template twin of PlaybackPage: one page of template plays and the total that matched.
/// </summary>
public sealed record TemplatePlaybackPage(
    IReadOnlyList<TemplatePlaybackListItem> Items,
    int TotalCount,
    int Page,
    int PageSize)
{
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));
}
