/*
 * Categories a campaign can belong to, from advertising to sponsorship.
 */
namespace BelriNix.Application.Models;

public enum CampaignKind
{
    Advertising,
    Institutional,
    Informational,
    Promotion,
    Event,
    Sponsorship
}
