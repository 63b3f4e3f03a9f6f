/*
 * Immutable description of an optional image attached to a message.
 */
namespace BelriNix.Application.Models;

public sealed record PublicMessageImageInfo(
    bool HasImage,
    string? ContentType = null,
    long SizeBytes = 0,
    string? OriginalName = null,
    string? Url = null);
