/*
 * When a template is shown; Always is zero and the default.
 */
namespace BelriNix.Application.Models;

public enum TemplateVisibilityRule
{
    Always,
    YouTubeOnly,
    SponsorOnly,
    OnlyNormal,
    OnlySponsor
}
