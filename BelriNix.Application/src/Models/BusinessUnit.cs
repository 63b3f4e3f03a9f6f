/*
 * Immutable record of a business unit within an organization, with its own time-zone id.
 */
namespace BelriNix.Application.Models;

public sealed record BusinessUnit(
    Guid Id,
    Guid OrganizationId,
    string Name,
    string? Address,
    string TimeZoneId,
    bool IsActive,
    DateTimeOffset CreatedAtUtc);
