/*
 * Production clock and delay implementations that forward to the system UTC clock and to
 * Task.Delay with cancellation.
 */
using BelriNix.Application.Abstractions;

namespace BelriNix.Application.Services;

public sealed class SystemClock:IClock
{
    public DateTimeOffset UtcNow=>DateTimeOffset.UtcNow;
}

public sealed class SystemDelayProvider:IDelayProvider
{
    public Task DelayAsync(TimeSpan delay,CancellationToken cancellationToken)=>Task.Delay(delay,cancellationToken);
}
