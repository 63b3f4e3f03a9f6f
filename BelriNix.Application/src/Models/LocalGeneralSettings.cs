/*
 * Holds the application's general playback, branding and output settings as an immutable record
 * whose parameters carry the default values. ValidatePlaybackIntervals checks the four integer
 * timing fields against fixed ranges and then asks several nested settings objects to validate
 * themselves. It stops at the first ArgumentOutOfRangeException and returns the same instance when
 * everything passes.
 */
using System;
using System.Collections.Generic;

namespace BelriNix.Application.Models;

public sealed record LocalGeneralSettings(
    int DefaultDurationSeconds = 20,
    int DefaultIntervalSeconds = 180,
    string MonitorDeviceName = "primary",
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
    PartnerLogoRotationSettings? PartnerLogos = null,
    IReadOnlyList<string>? MediaClients = null,
    int TemplateIntervalSeconds = 0,
    int TemplateDisplaySeconds = 7,
    TemplateVideoViewportSettings? TemplateVideoViewport = null,
    TemplateWindowSettings? TemplateWindow = null,
    MessagePresentationSettings? MessagePresentation = null,
    LedOutputProfile? LedOutput = null,
    DisplayOutputProfile? DisplayOutput = null)
{

    /// <summary>
    /// Checks run in order, so a bad timing integer is reported before any nested setting. A null
    /// nested setting is replaced by a fallback instance that is validated in its place, so null
    /// alone never fails here. Returning this lets a caller validate and use the settings in a
    /// single expression.
    /// </summary>
    public LocalGeneralSettings ValidatePlaybackIntervals()
    {
        // Bounds are inclusive: 3 and 120 pass, 2 or 121 throws, and the default of 20 passes.
        if (DefaultDurationSeconds is < 3 or > 120)
        {
            throw new ArgumentOutOfRangeException(nameof(DefaultDurationSeconds), "A exibição global de vídeos deve ficar entre 3 e 120 segundos.");
        }

        if (DefaultIntervalSeconds is < 30 or > 3600)
        {
            throw new ArgumentOutOfRangeException(nameof(DefaultIntervalSeconds), "O intercalamento global de vídeos deve ficar entre 30 e 3600 segundos.");
        }

        // Unlike the other timing fields, zero is accepted here, which matches this field's
        // default of 0.
        if (TemplateIntervalSeconds is < 0 or > 3600)
        {
            throw new ArgumentOutOfRangeException(nameof(TemplateIntervalSeconds), "O intercalamento global de templates deve ficar entre 0 e 3600 segundos.");
        }

        // Inclusive range of 3 to 300, so the default of 7 passes.
        if (TemplateDisplaySeconds is < 3 or > 300)
        {
            throw new ArgumentOutOfRangeException(nameof(TemplateDisplaySeconds), "A exibição global de templates deve ficar entre 3 e 300 segundos.");
        }

        (TemplateVideoViewport ?? TemplateVideoViewportSettings.Default).Validate();
        (TemplateWindow ?? TemplateWindowSettings.Default).Validate();
        (QrCode ?? new QrCodeSettings(false, QrCodeSettings.DefaultSize, "BottomRight", 24, 24, "", 0.72, 0.58, 100, true, "Escaneie o QR Code e envie sua mensagem para o telão.", "#06183B", "#FFFFFF", 24, 10)).Validate();
        (BroadcastTemplate ?? BroadcastTemplateSettings.Default).Validate();
        (MessagePresentation ?? new MessagePresentationSettings("Centro da tela", 0.15, 0.35, 70d, "Centro da tela", 0.3, 0.2, 40, 100, 12, "Elegante", "Fade", "Fade", "#06183B", "#FFFFFF", "#EF2E3A", 88, 18, 24)).Validate();
        (LedOutput ?? new LedOutputProfile(1920, 1080, ScreenFillMode.UniformToFill, CropFocus.Center, 0, false, false, "#000000")).Validate();
        (DisplayOutput ?? new DisplayOutputProfile(1920, 1080, 0, 0)).Validate();
        // The record is returned unchanged, with no fallback values written back into it.
        return this;
    }
}
