using System.ComponentModel;
using System.Diagnostics;
using BelriNix.Infrastructure.Online;

namespace BelriNix.Player.Windows.Services;

/// <summary>Makes sure the watchdog Agent beside this player runs, at this player's version.</summary>
public static class AgentBootstrap
{
    private const string AgentFileName = "NORROVIO.Player.Agent.exe";
    private static readonly TimeSpan ConfirmationTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Returns true at once when PlayerAgentFiles shows a healthy Agent of this version beside the
    /// player. Otherwise an Agent left running beside it (an older one) is stopped, since its
    /// session mutex would make a new one exit, the new Agent is started, and true is returned only
    /// once PlayerAgentFiles confirms it within the timeout.
    /// </summary>
    public static async Task<bool> EnsureRunningAsync(string runningVersion, CancellationToken token)
    {
        var directory = AppContext.BaseDirectory;
        var agentPath = Path.GetFullPath(Path.Combine(directory, AgentFileName));
        if (PlayerAgentFiles.IsExpectedAgentInstanceHealthy(agentPath, runningVersion, DateTimeOffset.UtcNow))
            return true;
        await SupportAgentHandoff.StopPreviousAgentAsync(Path.Combine(directory, "NORROVIO.Player.exe"), token).ConfigureAwait(false);
        PlayerAgentFiles.ClearAgentInstance();
        try
        {
            using var agent = Process.Start(new ProcessStartInfo(agentPath) { UseShellExecute = false, WorkingDirectory = directory });
        }
        catch (Win32Exception ex)
        {
            Trace.TraceError("AGENT_START_FAILED: {0}", ex.NativeErrorCode);
            return false;
        }
        var deadline = DateTimeOffset.UtcNow + ConfirmationTimeout;
        while (DateTimeOffset.UtcNow < deadline)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(500), token).ConfigureAwait(false);
            if (PlayerAgentFiles.IsExpectedAgentInstanceHealthy(agentPath, runningVersion, DateTimeOffset.UtcNow))
                return true;
        }
        Trace.TraceError("AGENT_START_NOT_CONFIRMED: {0}", runningVersion);
        return false;
    }
}
