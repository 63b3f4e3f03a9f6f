/*
 * Immutable record describing one downloadable sponsor video with its hash and order.
 */
using System;

namespace BelriNix.Contracts;

public sealed record SponsorVideoDto(
    Guid Id,
    string Name,
    Uri DownloadUrl,
    string Sha256,
    long SizeBytes,
    int DurationSeconds,
    int Order);
