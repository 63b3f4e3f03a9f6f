/*
 * Holds one command's identifier, status text and optional free disk megabytes, compared by value.
 */
namespace BelriNix.Agent;

internal sealed record AgentLocalResult(
    string CommandId,
    string Status,
    int? DiskFreeMb);
