/*
 * Immutable record carrying one device's versioned settings and sponsor video list.
 */
using System;
using System.Collections.Generic;

namespace BelriNix.Contracts;

/// <summary>
/// Record equality compares SponsorVideos by list reference, not by contents.
/// </summary>
public sealed record DeviceConfigurationDto(
    Guid DeviceId,
    long Version,
    string YouTubeContentType,
    string YouTubeContentId,
    int YouTubeVolume,
    int SponsorIntervalSeconds,
    IReadOnlyList<SponsorVideoDto> SponsorVideos);
