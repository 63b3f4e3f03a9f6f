/*
 * Immutable record stating whether restrictions apply, listing blocked action names, and carrying
 * an optional reason.
 */
using System.Collections.Generic;

namespace BelriNix.Application.Models;

public sealed record LicenseRestrictions(
    bool HasRestrictions,
    IReadOnlyList<string> BlockedActions,
    string? Reason)
{
    /// <summary>
    /// Single shared instance for the unrestricted case, with the flag false, an empty blocked list
    /// and a null reason.
    /// </summary>
    public static LicenseRestrictions None { get; } = new(
        HasRestrictions: false,
        BlockedActions: System.Array.Empty<string>(),
        Reason: null);
}
