/*
 * Keeps the small files that the player, its agent and remote support use to share state under
 * SupportProtocol.Root: timestamp heartbeats, a JSON agent instance record and an intentional-stop
 * marker. Timestamps are written in round-trip "O" format through SupportCommandFiles.AtomicWrite
 * and parsed back with DateTimeOffset.TryParse. Readers turn I/O and access failures into null or
 * false instead of throwing, so polling callers need no handling of their own. Agent health
 * combines the instance record, the live process it names and an agent heartbeat no older than one
 * minute. Each write names its file with the same literal that the matching path property combines
 * with Root, so renaming one side alone would leave readers looking at a different file.
 */
using System.Diagnostics;
using System.Text.Json;

namespace BelriNix.Infrastructure.Online;

public static partial class PlayerAgentFiles
{
    /// <summary>
    /// The path properties are recomputed from SupportProtocol.Root on every access.
    /// </summary>
    public static string HeartbeatPath => Path.Combine(SupportProtocol.Root, "player-heartbeat.txt");
    public static string RemoteSupportHeartbeatPath => Path.Combine(SupportProtocol.Root, "remote-support-heartbeat.txt");
    public static string AgentHeartbeatPath => Path.Combine(SupportProtocol.Root, "agent-heartbeat.txt");
    public static string AgentInstancePath => Path.Combine(SupportProtocol.Root, "agent-instance.json");
    public static string IntentionalStopPath => Path.Combine(SupportProtocol.Root, "player-intentional-stop.txt");

    /// <summary>
    /// Throws on failure; TryWriteHeartbeat wraps this for callers that must not fail.
    /// </summary>
    public static void WriteHeartbeat(DateTimeOffset now)
        => SupportCommandFiles.AtomicWrite("player-heartbeat.txt", now.ToString("O"));

    /// <summary>
    /// Only I/O and access errors become false; any other exception still propagates.
    /// </summary>
    public static bool TryWriteHeartbeat(DateTimeOffset now)
    {
        try
        {
            WriteHeartbeat(now);
            return true;
        }
        catch (Exception exception) when (
            exception is IOException
            || exception is UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Yields null when the file is missing, unreadable or unparseable; staleness is not judged
    /// here, so callers compare the value with their own clock.
    /// </summary>
    public static DateTimeOffset? ReadHeartbeat()
    {
        try
        {
            return DateTimeOffset.TryParse(File.ReadAllText(HeartbeatPath), out var value) ? value : null;
        }
        catch (Exception exception) when (
            exception is IOException
            || exception is UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static bool TryWriteRemoteSupportHeartbeat(DateTimeOffset now)
    {
        try
        {
            SupportCommandFiles.AtomicWrite(
                "remote-support-heartbeat.txt",
                now.ToString("O"));
            return true;
        }
        catch (Exception exception) when (
            exception is IOException
            || exception is UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static DateTimeOffset? ReadRemoteSupportHeartbeat()
    {
        try
        {
            return DateTimeOffset.TryParse(File.ReadAllText(RemoteSupportHeartbeatPath), out var value)
                ? value
                : null;
        }
        catch (Exception exception) when (
            exception is IOException
            || exception is UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static bool TryWriteAgentHeartbeat(DateTimeOffset now)
    {
        try
        {
            SupportCommandFiles.AtomicWrite(
                "agent-heartbeat.txt",
                now.ToString("O"));
            return true;
        }
        catch (Exception exception) when (
            exception is IOException
            || exception is UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Example: heartbeat 10:00:00 and now 10:00:45 gives 45 s, which is within a minute, so
    /// healthy; at 10:01:01 it is false. A timestamp later than now gives a negative gap and also
    /// passes.
    /// </summary>
    public static bool IsAgentHealthy(DateTimeOffset now)
    {
        try
        {
            return DateTimeOffset.TryParse(File.ReadAllText(AgentHeartbeatPath), out var value)
                && now - value <= TimeSpan.FromMinutes(1);
        }
        catch (Exception exception) when (
            exception is IOException
            || exception is UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The executable path is stored in full form so later matching compares absolute paths;
    /// ArgumentException is caught because GetFullPath rejects empty or malformed paths.
    /// </summary>
    public static bool TryWriteAgentInstance(
        int processId,
        long startedUtcTicks,
        string executablePath,
        string version,
        DateTimeOffset now)
    {
        try
        {
            var state = new AgentInstance(
                processId,
                startedUtcTicks,
                Path.GetFullPath(executablePath),
                version,
                now);
            SupportCommandFiles.AtomicWrite(
                "agent-instance.json",
                JsonSerializer.Serialize(state, SupportProtocol.Json));
            return true;
        }
        catch (Exception exception) when (
            exception is IOException
            || exception is UnauthorizedAccessException
            || exception is ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// All six checks must hold. Process id plus start ticks identify one process run, so a reused
    /// id with a different start time fails. Version is compared case-sensitively, paths
    /// case-insensitively after normalising. ObservedAtUtc may be at most 30 s ahead of now, while
    /// older records are accepted.
    /// </summary>
    public static bool MatchesExpectedAgentInstance(
        AgentInstance state,
        string expectedPath,
        string expectedVersion,
        int actualProcessId,
        long actualStartedUtcTicks,
        string actualPath,
        DateTimeOffset now)
        => state.ProcessId == actualProcessId
            && state.StartedUtcTicks == actualStartedUtcTicks
            && string.Equals(state.Version, expectedVersion, StringComparison.Ordinal)
            && state.ObservedAtUtc <= now + TimeSpan.FromSeconds(30)
            && Path.GetFullPath(state.ExecutablePath)
                .Equals(Path.GetFullPath(expectedPath), StringComparison.OrdinalIgnoreCase)
            && Path.GetFullPath(actualPath)
                .Equals(Path.GetFullPath(expectedPath), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any failure while looking up or inspecting the process maps to false. No process with that
    /// id gives ArgumentException, and an inaccessible or exited process can give Win32Exception or
    /// InvalidOperationException. An empty module name makes GetFullPath throw ArgumentException
    /// inside the match.
    /// </summary>
    public static bool IsExpectedAgentInstanceHealthy(
        string expectedPath,
        string expectedVersion,
        DateTimeOffset now)
    {
        var state = ReadAgentInstance();
        if (state is null)
        {
            return false;
        }

        try
        {
            using var process = Process.GetProcessById(state.ProcessId);
            // HasExited is checked first so a dead process short-circuits before its start time
            // and module are read; the heartbeat file is read last.
            return !process.HasExited
                && MatchesExpectedAgentInstance(
                    state,
                    expectedPath,
                    expectedVersion,
                    process.Id,
                    process.StartTime.ToUniversalTime().Ticks,
                    process.MainModule?.FileName ?? "",
                    now)
                && IsAgentHealthy(now);
        }
        catch (Exception exception) when (
            exception is ArgumentException
            || exception is InvalidOperationException
            || exception is System.ComponentModel.Win32Exception
            || exception is NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Both files are removed together so a heartbeat cannot outlive its instance record; each
    /// delete swallows its own errors so one locked file does not stop the other.
    /// </summary>
    public static void ClearAgentInstance()
    {
        foreach (var path in new[] { AgentInstancePath, AgentHeartbeatPath })
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Unlike the Try heartbeat writers, this lets write failures propagate to the caller.
    /// </summary>
    public static void MarkIntentionalStop(DateTimeOffset now)
        => SupportCommandFiles.AtomicWrite("player-intentional-stop.txt", now.ToString("O"));

    public static void ClearIntentionalStop()
    {
        try
        {
            if (File.Exists(IntentionalStopPath)) File.Delete(IntentionalStopPath);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The boot check is delegated to PlayerWatchdogPolicy with the uptime, and a marker that
    /// cannot be read or parsed counts as no request.
    /// </summary>
    public static bool IsIntentionalStopRequested(
        DateTimeOffset now,
        TimeSpan systemUptime)
    {
        try
        {
            return DateTimeOffset.TryParse(File.ReadAllText(IntentionalStopPath), out var value)
                && PlayerWatchdogPolicy.IsIntentionalStopForCurrentBoot(value, now, systemUptime);
        }
        catch (Exception exception) when (
            exception is IOException
            || exception is UnauthorizedAccessException)
        {
            return false;
        }
    }
}
