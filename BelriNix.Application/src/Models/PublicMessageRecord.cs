/*
 * Immutable record of one message, with every field nullable.
 */
namespace BelriNix.Application.Models;

/// <summary>
/// Timestamp fields are kept as raw strings, not parsed date types.
/// </summary>
public sealed record PublicMessageRecord(
    string? Id,
    string? InstallationId,
    string? Name,
    string? Phone,
    string? Message,
    string? Status,
    string? CreatedAtUtc,
    string? ApprovedAtUtc,
    string? RejectedAtUtc,
    string? DisplayedAtUtc,
    PublicMessageImageInfo? Image);
