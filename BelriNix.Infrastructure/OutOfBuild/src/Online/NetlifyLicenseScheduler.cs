/*
 * Runs a background loop that re-validates the license on a schedule. Each pass reads the stored
 * state, works out when the next check is due, and validates and saves it if that time has passed.
 * It then sleeps until the next due time. Start launches the loop, Stop cancels it, and
 * TriggerNowAsync runs one validation on demand. The loop and on-demand calls share a one-slot
 * semaphore, so validate-and-save sequences never overlap. An optional maximum polling interval
 * caps the gap between checks and replaces the next due time the validator writes.
 */
using System.Diagnostics;
using BelriNix.Application.Abstractions;

namespace BelriNix.Infrastructure.Online;

/// <summary>Periodic re-validation of the product license against Netlify.</summary>
public sealed class NetlifyLicenseScheduler : IAsyncDisposable
{
    private readonly ILicenseValidationService _validator;
    private readonly ILicenseStateRepository _repository;
    private readonly TimeSpan _validationInterval;
    private readonly TimeSpan? _maximumPollingInterval;
    /// <summary>
    /// The single slot serializes ValidateOnceAsync between the loop and TriggerNowAsync callers.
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

    /// <summary>
    /// A loop that has finished or faulted counts as not running, so Start can launch a fresh one
    /// afterwards.
    /// </summary>
    public bool IsRunning => _loop is { IsCompleted: false };

    /// <summary>
    /// Optional hook invoked after a validation persists new state.
    /// Receives the freshly validated <see cref="Application.Models.LicenseState"/>.
    /// </summary>
    public Func<Application.Models.LicenseState, Task>? StateValidated { get; set; }

    /// <summary>
    /// Due time for the next validation, honoring <c>NextValidationAtUtc</c> from the cached state.
    /// </summary>
    private DateTimeOffset? NextCheck(Application.Models.LicenseState? state)
    {
        // Without a cap, the stored NextValidationAtUtc is the due time as is. With a cap, the
        // earlier of that value and last validation plus cap is used. For example, last validated
        // 10:00, cap 1h and stored next 14:00 give 11:00. A state never validated gives null,
        // which the loop treats as due now.
        var maximumPollingInterval = _maximumPollingInterval;
        if (maximumPollingInterval is null)
        {
            return state?.NextValidationAtUtc;
        }

        var lastValidated = state?.LastValidatedAtUtc;
        if (lastValidated is null)
        {
            return null;
        }

        var boundedDueTime = lastValidated.Value + maximumPollingInterval.Value;
        var stateDueTime = state?.NextValidationAtUtc;
        return stateDueTime is null || stateDueTime.Value > boundedDueTime
            ? boundedDueTime
            : stateDueTime.Value;
    }

    public void Start()
    {
        if (IsRunning)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        _loop = RunAsync(_cts.Token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    public Task<Application.Models.LicenseState> TriggerNowAsync(CancellationToken cancellationToken = default) =>
        ValidateOnceAsync(cancellationToken);

    private async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var cached = await _repository.GetAsync(token).ConfigureAwait(false);
                var due = NextCheck(cached);
                // A null due time covers both a missing state and, under a cap, a state never
                // validated; either one triggers validation immediately.
                if (due is null || due.Value <= DateTimeOffset.UtcNow)
                {
                    await ValidateOnceAsync(token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception exception)
            {
                // Only the exception type name is logged, and the loop goes on to its delay rather
                // than stopping.
                Trace.TraceWarning("NETLIFY_LICENSE_CHECK_FAILED: {0}", exception.GetType().Name);
            }

            var cachedNow = await _repository.GetAsync(token).ConfigureAwait(false);
            var next = NextCheck(cachedNow);
            // When no future due time exists, the wait falls back to the cap, or else the
            // validation interval, instead of retrying at once. For example, with a 30-minute cap
            // and a due time already past, the loop sleeps 30 minutes.
            var delay = next is not null && next.Value > DateTimeOffset.UtcNow
                ? next.Value - DateTimeOffset.UtcNow
                : _maximumPollingInterval ?? _validationInterval;

            try
            {
                await Task.Delay(delay, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task<Application.Models.LicenseState> ValidateOnceAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Validation needs stored state to exist. A missing state throws, which the loop logs
            // and retries after its delay.
            var current = await _repository.GetAsync(token).ConfigureAwait(false)
                          ?? throw new InvalidOperationException("Identidade da instalação ainda não carregada.");

            var result = await _validator.ValidateAsync(current, token).ConfigureAwait(false);
            if (_maximumPollingInterval is not null)
            {
                // With a cap, the validator's next due time is overwritten. For example, a 1h cap
                // turns a 24h schedule into a check due one hour from now.
                result = result with { NextValidationAtUtc = DateTimeOffset.UtcNow + _maximumPollingInterval.Value };
            }

            await _repository.SaveAsync(result, token).ConfigureAwait(false);

            // The hook runs after the save while the gate is still held. An exception from it
            // reaches the caller even though the new state is already stored.
            var hook = StateValidated;
            if (hook is not null)
            {
                await hook(result).ConfigureAwait(false);
            }

            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels the loop first, then awaits it, so disposal finishes only after the loop has
        // exited.
        Stop();
        if (_loop is not null)
        {
            try
            {
                await _loop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
