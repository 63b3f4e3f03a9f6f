
/*
 * Immutable record of a display in a business unit, optionally linked to an installation.
 */
namespace BelriNix.Application.Models;

public sealed record ManagedDisplay(
    Guid Id,
    Guid BusinessUnitId,
    Guid? InstallationId,
    string Name,
    string? Location,
    DisplayStatus Status,
    DateTimeOffset CreatedAtUtc);
