/*
 * Selects template visibility: always, YouTube only, or sponsor only.
 */
namespace BelriNix.Application.Models;

public enum TemplateVisibilityRule
{
    Always,
    YouTubeOnly,
    SponsorOnly
}
