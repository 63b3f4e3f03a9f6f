/*
 * Immutable records hold playback timing, logo overlay settings and per-item content descriptors;
 * default parameter values let callers omit fields.
 */
namespace BelriNix.Infrastructure.Online;

/// <summary>
/// Values are plain second counts with no range checks, so zero or negative numbers pass through
/// unchanged.
/// </summary>
public sealed record RemotePlaybackRules(
    int VideoDurationSeconds = 20,
    int VideoIntervalSeconds = 180,
    int TemplateDurationSeconds = 8,
    int TemplateIntervalSeconds = 0);

public sealed record RemoteLogoSettings(
    bool Enabled = false,
    int IntervalSeconds = 7,
    string Position = "Superior direito",
    int OpacityPercent = 100);

/// <summary>
/// Viewport and overlap values default to null, so an item built without them carries no geometry.
/// </summary>
public sealed record RemoteContentItem(
    Guid Id,
    Guid AssetId,
    string Kind,
    string Name,
    int DurationSeconds,
    int IntervalSeconds,
    bool Active,
    int Order,
    long Size,
    string Extension,
    string DescriptorHash,
    string? Transition = null,
    double? ViewportX = null,
    double? ViewportY = null,
    double? ViewportWidth = null,
    double? ViewportHeight = null,
    double? OverlapLeft = null,
    double? OverlapTop = null,
    double? OverlapRight = null,
    double? OverlapBottom = null,
    string? ClientName = null);
