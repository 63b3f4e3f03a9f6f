namespace BelriNix.Infrastructure.Online;

/// <summary>Applies the Agent's fleet-wide access decision to the locally trusted player.</summary>
public static class AgentPanelFallback
{
    public static Task EnforceAsync(
        bool blocked,
        Func<CancellationToken, Task> stopTrustedPlayer,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(stopTrustedPlayer);
        // Unblocked returns a completed task without calling the stop delegate.
        return blocked ? stopTrustedPlayer(token) : Task.CompletedTask;
    }
}
