/*
 * Describes a time-limited permission for unsigned releases, read from assembly metadata, and
 * tracks whether it still holds while the process runs. A policy exists only when the trust-mode
 * and UTC expiry entries each appear exactly once and parse strictly, and it can never outlast the
 * fixed sunset. The lifetime class judges expiry against a clock that combines wall time with a
 * monotonic stopwatch and never moves backward. Once it finds the policy expired, it stays
 * expired.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Reflection;

namespace BelriNix.Infrastructure.Online;

public sealed record TemporaryUnsignedReleasePolicy(DateTimeOffset ExpiresAtUtc)
{
    public static DateTimeOffset AbsoluteSunsetUtc { get; } = new(2027, 2, 1, 0, 0, 0, TimeSpan.Zero);
    public const string TrustModeMetadataName = "NORROVIO.ReleaseTrustMode";
    public const string ExpirationMetadataName = "NORROVIO.TemporaryUnsignedReleaseExpiresUtc";
    public const string TrustMode = "temporary-unsigned";
    public const string Capability = "temporary-unsigned-release-v1";

    /// <summary>
    /// All four checks must pass, so an expiry beyond the sunset, or any moment at or after either
    /// limit, makes the policy inactive.
    /// </summary>
    public bool IsActive(DateTimeOffset now)
        => ExpiresAtUtc.Offset == TimeSpan.Zero
           && ExpiresAtUtc <= AbsoluteSunsetUtc
           && now.ToUniversalTime() < ExpiresAtUtc
           && now.ToUniversalTime() < AbsoluteSunsetUtc;

    public static TemporaryUnsignedReleasePolicy? FromAssembly(Assembly? assembly)
    {
        if (assembly is null)
        {
            return null;
        }

        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToArray();
        var modes = metadata.Where(item => item.Key == TrustModeMetadataName).Select(item => item.Value).ToArray();
        var expirations = metadata.Where(item => item.Key == ExpirationMetadataName).Select(item => item.Value).ToArray();
        // Duplicate or missing metadata entries yield null instead of picking one of them.
        return modes.Length == 1 && expirations.Length == 1
            ? TryCreate(modes[0], expirations[0])
            : null;
    }

    /// <summary>
    /// Requiring a trailing 'Z' and then a zero offset after parsing rejects local and offset
    /// forms; for example, a value ending in "+01:00" fails the EndsWith check.
    /// </summary>
    internal static TemporaryUnsignedReleasePolicy? TryCreate(
        string? mode,
        string? expiresAtUtc)
        => string.Equals(mode, TrustMode, StringComparison.Ordinal)
           && !string.IsNullOrWhiteSpace(expiresAtUtc)
           && expiresAtUtc.EndsWith('Z')
           && DateTimeOffset.TryParse(
               expiresAtUtc,
               CultureInfo.InvariantCulture,
               DateTimeStyles.RoundtripKind,
               out var parsed)
           && parsed.Offset == TimeSpan.Zero
           && parsed <= AbsoluteSunsetUtc
               ? new TemporaryUnsignedReleasePolicy(parsed)
               : null;
}

public sealed class TemporaryUnsignedReleaseLifetime
{
    private readonly TemporaryUnsignedReleasePolicy _policy;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly Func<TimeSpan> _elapsed;
    private readonly object _sync = new();
    private readonly DateTimeOffset _startedAtUtc;
    /// <summary>
    /// The highest effective time seen so far; the values returned never drop below it.
    /// </summary>
    private DateTimeOffset _highestObservedUtc;
    /// <summary>
    /// Once this is set, IsActive stays false even if the clock later reads an earlier time.
    /// </summary>
    private bool _expired;

    public TemporaryUnsignedReleaseLifetime(TemporaryUnsignedReleasePolicy policy)
        : this(policy, () => DateTimeOffset.UtcNow, CreateStopwatchElapsed())
    {
    }

    internal TemporaryUnsignedReleaseLifetime(
        TemporaryUnsignedReleasePolicy policy,
        Func<DateTimeOffset> utcNow,
        Func<TimeSpan> elapsed)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
        _elapsed = elapsed ?? throw new ArgumentNullException(nameof(elapsed));
        // The start time is captured once, and every later observation is measured from it.
        _startedAtUtc = _utcNow().ToUniversalTime();
        _highestObservedUtc = _startedAtUtc;
    }

    public DateTimeOffset EffectiveUtcNow
    {
        get
        {
            lock (_sync)
            {
                return ObserveUtcNow();
            }
        }
    }

    public bool IsActive
    {
        get
        {
            lock (_sync)
            {
                if (_expired)
                {
                    return false;
                }

                if (!_policy.IsActive(ObserveUtcNow()))
                {
                    _expired = true;
                }

                return !_expired;
            }
        }
    }

    /// <summary>
    /// Takes the later of wall time and start time plus stopwatch elapsed, so setting the system
    /// clock back cannot regain time. For example, if the process started at 10:00 and 5 minutes
    /// have passed with the clock set to 09:00, the effective time is 10:05.
    /// </summary>
    private DateTimeOffset ObserveUtcNow()
    {
        var observed = _utcNow().ToUniversalTime();
        var scheduled = _startedAtUtc + _elapsed();
        var effective = observed >= scheduled ? observed : scheduled;
        if (effective > _highestObservedUtc)
        {
            _highestObservedUtc = effective;
        }

        return _highestObservedUtc;
    }

    private static Func<TimeSpan> CreateStopwatchElapsed()
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        return () => System.Diagnostics.Stopwatch.GetElapsedTime(started);
    }
}
