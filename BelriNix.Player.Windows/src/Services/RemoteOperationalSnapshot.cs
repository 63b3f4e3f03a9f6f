/*
 * Records describing the Player's observed operational state. The snapshot holds a state sequence
 * number, inventory and catalog tokens, playback fields, and optional inventories that default to
 * null when not supplied. RemoteReleaseTrust.Current reads the temporary-unsigned release policy
 * from the entry assembly. It reports trust only while that policy is active at the given time.
 */
using BelriNix.Application.Models;
using BelriNix.Infrastructure.Online;
using System.Reflection;

namespace BelriNix.Player.Windows.Services;

/// <summary>
/// Representa o estado operacional observado da Player em um ponto de tempo determinado.
/// </summary>
public sealed record RemoteOperationalSnapshot(
    int SchemaVersion,
    long ObservedStateSequence,
    string InventoryToken,
    string Source,
    string PlaybackStatus,
    string? CurrentContentId,
    string? CurrentContentName,
    double? PositionSeconds,
    int? Volume,
    IReadOnlyList<RemoteSponsorInventoryItem> Sponsors,
    string? ChannelCatalogToken = null,
    IReadOnlyList<RemoteIptvChannel>? Channels = null,
    IReadOnlyList<RemoteTemplateInventoryItem>? Templates = null,
    RemotePlaybackReport? PlaybackReport = null,
    IReadOnlyList<RemoteMessageHistoryItem>? Messages = null,
    IReadOnlyList<RemoteLogoInventoryItem>? Logos = null,
    string? LibraryToken = null,
    string? ConfigurationToken = null,
    RemotePersonalizationConfiguration? Personalization = null,
    RemoteLedOutputSettings? LedOutput = null,
    RemoteTemplateWindowSettings? TemplateWindow = null,
    RemoteReleaseTrust? ReleaseTrust = null);

/// <summary>
/// Estado da cadeia de confiança operacional da Player.
/// `temporary-unsigned` indica um artefato sem assinatura com validade limitada.
/// </summary>
public sealed record RemoteReleaseTrust(string Mode, DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// Returns null both when FromAssembly yields no policy and when the policy is inactive at now,
    /// so callers can leave ReleaseTrust unset.
    /// </summary>
    public static RemoteReleaseTrust? Current(DateTimeOffset now)
    {
        var policy = TemporaryUnsignedReleasePolicy.FromAssembly(
            Assembly.GetEntryAssembly());
        // The == true comparison turns the nullable result of policy?.IsActive into false when
        // there is no policy.
        return policy?.IsActive(now) == true
            ? new RemoteReleaseTrust("temporary-unsigned", policy.ExpiresAtUtc)
            : null;
    }
}

/// <summary>
/// Carries only status, position and volume, all three also present on the full snapshot.
/// </summary>
public sealed record RemotePlaybackObservation(
    string Status,
    double? PositionSeconds,
    int? Volume);
