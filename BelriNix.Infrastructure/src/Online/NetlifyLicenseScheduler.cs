/*
 * Keeps a license state current by loading it from the repository, validating it when its next
 * check is missing or due, saving the result, and sleeping until the next check. The background
 * loop and the on-demand TriggerNowAsync share ValidateOnceAsync, which a one-slot semaphore
 * serializes. Both read the schedule only from the saved state. An optional polling cap limits
 * every wait and overrides the next check that the service assigns. Start, Stop and DisposeAsync
 * control a single background loop through one cancellation source.
 */
using System.Diagnostics;
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;

namespace BelriNix.Infrastructure.Online;

/// <summary>
/// Runs the normal Netlify validation loop. Every successful response
/// persists the next-check value; manual validation uses the same path,
/// so "check now" resets its next check.
/// </summary>
public sealed class NetlifyLicenseScheduler : IAsyncDisposable
{
    private readonly ILicenseValidationService _validator;
    private readonly ILicenseStateRepository _repository;
    private TimeSpan _validationInterval;
    private TimeSpan? _maximumPollingInterval;
    // Bounds failure retries, deliberate sleeps and the conversions between them.
    private static readonly TimeSpan MinimumLoopDelay = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan MaximumSafeDelay = TimeSpan.FromDays(1);
    /// <summary>
    /// One slot, so validations from the loop and TriggerNowAsync do not overlap, and each load,
    /// validate and save sequence sees the previous save.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public NetlifyLicenseScheduler(
        ILicenseValidationService validator,
        ILicenseStateRepository repository,
        TimeSpan validationInterval,
        TimeSpan? maximumPollingInterval = null)
    {
        _validator = validator;
        _repository = repository;
        _validationInterval = validationInterval;
        _maximumPollingInterval = maximumPollingInterval;
    }

    public bool IsRunning => _loop is not null && !_loop.IsCompleted;

    /// <summary>Invoked after each validated state has been saved.</summary>
    public Func<LicenseState, Task>? StateValidated { get; set; }

    /// <summary>
    /// Without a cap, returns the stored next check. With a cap, returns null for a never-validated
    /// state, otherwise the earlier of the stored next check and the last validation plus the cap;
    /// for example, last 10:00, cap 30 minutes and stored 12:00 give 10:30.
    /// </summary>
    private DateTimeOffset? NextCheck(LicenseState? state)
    {
        var cap = _maximumPollingInterval;
        if (cap is null) return state?.NextValidationAtUtc;
        var lastValidatedAt = state?.LastValidatedAtUtc;
        if (lastValidatedAt is null) return null;
        var capped = lastValidatedAt.Value + cap.Value;
        return state?.NextValidationAtUtc is { } valid && valid < capped ? valid : capped;
    }

    /// <summary>
    /// Returns without action while the current loop task has not completed.
    /// </summary>
    public void Start()
    {
        if (IsRunning) return;
        _cts = new CancellationTokenSource();
        _loop = RunAsync(_cts.Token);
    }

    /// <summary>
    /// Cancels the loop without waiting for it; DisposeAsync also awaits the loop's completion.
    /// </summary>
    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    public Task<LicenseState> TriggerNowAsync(CancellationToken cancellationToken = default) =>
        ValidateOnceAsync(cancellationToken);

    private async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            var retryDelay = FailureRetryDelay();
            try
            {
                var current = await _repository.GetAsync(token).ConfigureAwait(false);
                // A null next check, from a missing state or a never-validated state under a cap,
                // validates immediately.
                if (NextCheck(current) is not { } due || due <= DateTimeOffset.UtcNow)
                    _ = await ValidateOnceAsync(token).ConfigureAwait(false);

                // Reload the outcome from the repository instead of carrying
                // a separate scheduler value.
                var refreshed = await _repository.GetAsync(token).ConfigureAwait(false);
                var referenceTime = DateTimeOffset.UtcNow;
                // A past or missing next check falls back to the cap or the interval, so the loop
                // always waits a full period.
                var delay = NextCheck(refreshed) is { } nextValidation && nextValidation > referenceTime
                    ? nextValidation - referenceTime
                    : _maximumPollingInterval ?? _validationInterval;
                retryDelay = delay;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception error)
            {
                // Logs only the exception type name and retries after the failure delay, so
                // repository and validator errors keep the loop alive.
                Trace.TraceWarning("NETLIFY_LICENSE_SCHEDULER_CYCLE_FAILED: {0}", error.GetType().Name);
                retryDelay = FailureRetryDelay();
            }

            try
            {
                await Task.Delay(NormalizeDelay(retryDelay), token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception error)
            {
                Trace.TraceWarning("NETLIFY_LICENSE_SCHEDULER_DELAY_FAILED: {0}", error.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Example: with no cap and a 6-hour interval, retries after 1 minute; with a 20-second
    /// interval, after 20 seconds. A configured cap is used as given, then clamped.
    /// </summary>
    private TimeSpan FailureRetryDelay()
    {
        // Retry at the polling cap, otherwise after at most one minute.
        return NormalizeDelay(_maximumPollingInterval ??
            (_validationInterval < TimeSpan.FromMinutes(1) ? _validationInterval : TimeSpan.FromMinutes(1)));
    }

    /// <summary>
    /// Clamps to the range of 100 ms to 1 day, so zero or negative delays cannot spin the loop and
    /// long ones stay within what Task.Delay accepts.
    /// </summary>
    private static TimeSpan NormalizeDelay(TimeSpan delay)
    {
        if (delay < MinimumLoopDelay) return MinimumLoopDelay;
        return delay > MaximumSafeDelay ? MaximumSafeDelay : delay;
    }

    /// <summary>
    /// Throws InvalidOperationException when no state is stored yet. Validator and repository
    /// exceptions reach the caller after the gate is released. StateValidated runs only after the
    /// save succeeds, and still inside the gate.
    /// </summary>
    private async Task<LicenseState> ValidateOnceAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var current = await _repository.GetAsync(token).ConfigureAwait(false) ??
                throw new InvalidOperationException("Identidade da instalação ainda não carregada.");
            var validated = await _validator.ValidateAsync(current, token).ConfigureAwait(false);
            // A configured polling cap replaces the next check assigned by the service.
            if (_maximumPollingInterval is { } cap)
                validated = validated with { NextValidationAtUtc = DateTimeOffset.UtcNow + cap };
            await _repository.SaveAsync(validated, token).ConfigureAwait(false);
            if (StateValidated is { } onValidated)
                await onValidated(validated).ConfigureAwait(false);
            return validated;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Cancellation surfacing from the awaited loop is swallowed; RunAsync breaks out on
    /// cancellation, so the loop normally ends without throwing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Stop();
        if (_loop is not null)
        {
            try { await _loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
    }
}
