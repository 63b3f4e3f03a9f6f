/*
 * Decides when a watchdog may start an agent and how to read its signals: a sliding window allows
 * at most five recorded starts per 15 minutes, a heartbeat older than two minutes counts as stale,
 * and a stop request counts only if made during the current boot.
 */
namespace BelriNix.Infrastructure.Online;

public sealed record AgentInstance(
    int ProcessId,
    long StartedUtcTicks,
    string ExecutablePath,
    string Version,
    DateTimeOffset ObservedAtUtc);

public sealed class PlayerWatchdogPolicy
{
    public static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan StartWindow = TimeSpan.FromMinutes(15);
    public const int MaximumStartsPerWindow = 5;

    private readonly Queue<DateTimeOffset> _starts = new();

    public int StartsInWindow(DateTimeOffset now)
    {
        Trim(now);
        return _starts.Count;
    }

    public bool CanStart(DateTimeOffset now)
    {
        Trim(now);
        return _starts.Count < MaximumStartsPerWindow;
    }

    public void RecordStart(DateTimeOffset now) => _starts.Enqueue(now);

    private void Trim(DateTimeOffset now)
    {
        // Example: with starts at 10:00 and 10:05, a check at 10:16 drops 10:00 and keeps 10:05;
        // an entry exactly 15 minutes old stays.
        while (_starts.TryPeek(out var started) && now - started > StartWindow)
        {
            _starts.Dequeue();
        }
    }

    public static bool IsHeartbeatStale(DateTimeOffset? heartbeat, DateTimeOffset now)
        => heartbeat is not null && now - heartbeat > HeartbeatTimeout;

    public static bool IsIntentionalStopForCurrentBoot(
        DateTimeOffset? requestedAt,
        DateTimeOffset now,
        TimeSpan systemUptime)
        => requestedAt is not null
        && requestedAt <= now
        && requestedAt >= now - systemUptime - TimeSpan.FromMinutes(1);
}
