/*
 * Immutable records describing a restart request, with its envelope, installation, parent process
 * and previous executable, and a command's result and recorded state.
 */
namespace BelriNix.Infrastructure.Online;

public sealed record SupportRestartRequest(
    SupportEnvelope Envelope,
    Guid InstallationId,
    int ParentPid,
    long ParentStartedUtcTicks,
    string PreviousExecutable);

public sealed record SupportCommandResult(string CommandId, string Status);
public sealed record SupportCommandState(
    DateTimeOffset IssuedAtUtc, string CommandId, string Status, string? Kind = null, string? CommandFingerprint = null);
