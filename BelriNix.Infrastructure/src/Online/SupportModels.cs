/*
 * Immutable positional records and one enum that carry values for support action requests and
 * completions, heartbeats, history status changes and remote commands. None adds behavior beyond
 * record value equality, with-expressions and deconstruction. Parameters declared with a null
 * default are optional, so callers can omit trailing ones or pass later ones by name.
 */
using BelriNix.Application.Models;

namespace BelriNix.Infrastructure.Online;

/// <summary>
/// ExpiresAtUtc is nullable here, unlike SupportCommand.ExpiresAtUtc, so consumers must handle a
/// missing expiry.
/// </summary>
public sealed record SupportActionRequestResult(
    string ActionRequestId,
    string CorrelationId,
    int HttpStatusCode,
    string State,
    DateTimeOffset? ExpiresAtUtc);

public sealed record SupportActionCompletionResult(
    string ActionRequestId,
    string State,
    string? EventId);

/// <summary>
/// The first seventeen parameters, through RedactionVersion, are required; the rest default to
/// null. Value equality compares ActiveErrorCodeSanitized by reference, so two heartbeats whose
/// lists hold the same codes are equal only if they share one list instance.
/// </summary>
public sealed record SupportHeartbeatRequest(
    string AgentVersion,
    string InstallationMode,
    string? CurrentContentKind,
    string? CurrentContentId,
    string? CurrentContentTitle,
    string PlaybackState,
    bool IsMuted,
    int Volume,
    int? LogicalVolume,
    double VolumeFloorDb,
    double VolumeMaxDb,
    long? EffectivePositionMs,
    long? DurationMs,
    bool Buffering,
    string ConnectionState,
    List<string> ActiveErrorCodeSanitized,
    string RedactionVersion,
    string? MpvPhysicalState = null,
    int? MpvPhysicalMajor = null,
    int? MpvPhysicalMinor = null,
    int? MpvPhysicalNativeMacro = null,
    string? IntendedContentKind = null,
    string? IntendedContentReference = null,
    string? IntendedIntent = null,
    string? IntendedTemplateKind = null,
    string? SponsorId = null,
    string? HardwareInventoryToken = null,
    string? ActualVideoOutput = null,
    string? ActualHardwareDecoder = null,
    string? VideoSampleProofState = null,
    string? ActualEglDriverName = null,
    string? ActualEglDriverVersion = null,
    string? ActualGlVersion = null,
    string? ActualGlRenderer = null);

public sealed record SupportHistoryStatusMutationRequest(
    string ExpectedStatus, string TargetStatus, string ActionKind, string? ActionId, string? ErrorCategory);

public sealed record SupportHistoryStatusResult(
    int UpdatedCount,
    string Status,
    long EventSequence);

/// <summary>
/// Processed is 0, so default(SupportCommandOutcome) reads as Processed, and reordering members
/// changes stored or serialized numeric values.
/// </summary>
public enum SupportCommandOutcome { Processed, Duplicate, Expired }

/// <summary>
/// Outcome and Accepted are independent fields; nothing here forces, for example, Duplicate to pair
/// with a particular Accepted value.
/// </summary>
public sealed record SupportCompletionResult(SupportCommandOutcome Outcome, bool Accepted);

/// <summary>
/// Only Id, InstallationId, Kind, IssuedAtUtc and ExpiresAtUtc are required; every other field
/// defaults to null, and which of them a command uses is decided by its consumers, not here.
/// </summary>
public sealed record SupportCommand(
    string Id,
    string InstallationId,
    string Kind,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string? Url = null,
    string? Server = null,
    string? Username = null,
    string? Password = null,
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
    string? Position = null,
    string? ContentId = null,
    string? ContentKind = null,
    string? ExpectedLibraryToken = null,
    string? Name = null,
    string? ExpectedConfigurationToken = null,
    RemotePersonalizationConfiguration? Personalization = null,
    RemoteLedOutputSettings? LedOutput = null,
    RemoteTemplateWindowSettings? TemplateWindow = null);
