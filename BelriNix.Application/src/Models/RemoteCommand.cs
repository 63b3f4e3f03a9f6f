
/*
 * Immutable record of a command aimed at one device in an installation, with its payload,
 * timestamps, signature, idempotency key and failure reason.
 */
namespace BelriNix.Application.Models;

public sealed record RemoteCommand(
    Guid Id,
    Guid InstallationId,
    Guid DeviceId,
    string RequestedByUserId,
    RemoteCommandType CommandType,
    string PayloadJson,
    RemoteCommandStatus Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ReceivedAtUtc,
    DateTimeOffset? ValidatedAtUtc,
    DateTimeOffset? ExecutedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string Signature,
    string IdempotencyKey,
    string? FailureReason
)
{
    /// <summary>
    /// The comparison is strict, so a command is still unexpired when now equals ExpiresAtUtc and
    /// expires one tick later.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) => now > ExpiresAtUtc;
}
