/*
 * Immutable records describing a remote player's observed scene, its layers, IPTV channels and
 * template inventory entries, compared by value.
 */
using System;
using System.Collections.Generic;

namespace BelriNix.Player.Windows.Services;

/// <summary>
/// Records compare Layers by list reference, not element by element, so two snapshots with equal
/// layers in different lists are unequal.
/// </summary>
public sealed record RemoteSceneSnapshot(
    int SchemaVersion,
    DateTimeOffset ObservedAtUtc,
    string Source,
    string PlaybackStatus,
    string ContentId,
    string ContentName,
    string ClientName,
    string Provider,
    string ChannelName,
    int PixelWidth,
    int PixelHeight,
    IReadOnlyList<RemoteSceneLayer> Layers);

public sealed record RemoteSceneLayer(
    string Kind,
    string Id,
    string Name,
    string ClientName,
    string Position,
    bool Active);

public sealed record RemoteIptvChannel(
    string Id,
    string Name,
    string Category);

/// <summary>
/// ClientName falls back to "Sem cliente" when a caller omits it.
/// </summary>
public sealed record RemoteTemplateInventoryItem(
    Guid Id,
    string Name,
    bool Active,
    string Status,
    int DurationSeconds,
    int IntervalSeconds,
    int SortOrder,
    string ClientName = "Sem cliente");
