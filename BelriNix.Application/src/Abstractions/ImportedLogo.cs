/*
 * Immutable value record pairing an imported logo's id, original name and local path; records
 * compare by value.
 */
namespace BelriNix.Application.Abstractions;

public sealed record ImportedLogo(
    Guid Id,
    string OriginalName,
    string LocalPath);
