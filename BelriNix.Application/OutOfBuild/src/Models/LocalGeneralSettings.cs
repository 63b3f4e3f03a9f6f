/*
 * Bundles the local general settings, the PIN lockout state and the optional display sections into
 * one immutable record.
 */
using BelriNix.Domain.Entities;

namespace BelriNix.Application.Models;

/// <summary>
/// Every parameter has a default, so new LocalGeneralSettings() is valid; the nested section
/// records stay null until assigned.
/// </summary>
public sealed record LocalGeneralSettings(
    int DefaultDurationSeconds = 20,
    int DefaultIntervalSeconds = 180,
    string MonitorDeviceName = "primary",
    string? PinHash = null,
    DateTimeOffset? LockedUntil = null,
    int FailedPinAttempts = 0,
    string TemplateName = "Tela limpa",
    string? LogoPath = null,
    double LogoOpacity = 1,
    string LogoPlacement = "Superior direito",
    bool ShowLogoDuringSponsors = false,
    LogoPresentationSettings? LogoPresentation = null,
    IReadOnlyDictionary<string, MonitorDisplayProfile>? MonitorProfiles = null,
    QrCodeSettings? QrCode = null,
    BroadcastTemplateSettings? BroadcastTemplate = null,
    UnifiedPlaybackSettings? UnifiedPlayback = null,
    PartnerLogoRotationSettings? PartnerLogos = null);
