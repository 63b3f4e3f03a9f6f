/*
 * Declares two immutable positional records tied to an installation: a revisioned set of named
 * on/off module flags, and a command with issue and expiry times plus many optional fields.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using BelriNix.Application;

namespace BelriNix.Infrastructure.Online;

/// <summary>
/// Record equality compares Modules by reference, so two configurations holding equal entries in
/// separate dictionaries are not equal.
/// </summary>
public sealed record RemoteModuleConfiguration(
    string Kind,
    string InstallationId,
    long Revision,
    DateTimeOffset IssuedAtUtc,
    IReadOnlyDictionary<string, bool> Modules);

/// <summary>
/// Only Id, InstallationId, Kind and the two timestamps are required; Size defaults to 0 and every
/// other optional member to null.
/// </summary>
public sealed record SupportCommand(
    string Id,
    string InstallationId,
    string Kind,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string? Version = null,
    string? Url = null,
    string? Sha256 = null,
    long Size = 0,
    DateTimeOffset? NotBeforeUtc = null,
    DateTimeOffset? NotAfterUtc = null,
    string? Server = null,
    string? Username = null,
    string? Password = null,
    string? Pin = null,
    bool? Muted = null,
    string? Source = null,
    int? Volume = null,
    string? SponsorId = null,
    bool? Active = null,
    string? ExpectedInventoryToken = null,
    int? DurationSeconds = null,
    int? IntervalSeconds = null,
    int? SortOrder = null,
    DateOnly? ContractStart = null,
    DateOnly? ContractEnd = null,
    string? ChannelId = null,
    string? ExpectedChannelCatalogToken = null,
    string? Message = null,
    string? Position = null);
