
/*
 * Immutable campaign record owned by an organization, optionally tied to one business unit and
 * bounded by optional start and end times.
 */
namespace BelriNix.Application.Models;

public sealed record CampaignDefinition(
    Guid Id,
    Guid OrganizationId,
    Guid? BusinessUnitId,
    string Name,
    CampaignKind Kind,
    bool IsActive,
    DateTimeOffset? StartsAtUtc,
    DateTimeOffset? EndsAtUtc,
    DateTimeOffset CreatedAtUtc);
