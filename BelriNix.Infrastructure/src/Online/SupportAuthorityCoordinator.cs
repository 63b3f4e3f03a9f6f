/*
 * Serializes changes to support authority state with a single-slot semaphore used as an async
 * lock. Callers may hold it directly through WaitAsync and Release, which they must pair, or use
 * the helpers, which release it in finally.
 */
namespace BelriNix.Infrastructure.Online;

public sealed class SupportAuthorityCoordinator : IDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    public Task WaitAsync(CancellationToken token) => _gate.WaitAsync(token);
    public void Release() => _gate.Release();

    public async Task RunCapturedAsync<T>(Func<T> capture, Func<T, CancellationToken, Task> consume, CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        T captured;
        // Only capture runs under the lock. consume runs after release, so a slow consumer cannot
        // block other holders.
        try { captured = capture(); }
        finally { _gate.Release(); }
        await consume(captured, token).ConfigureAwait(false);
    }

    public async Task RunTransitionAsync(Action transition, CancellationToken token = default)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try { transition(); }
        finally { _gate.Release(); }
    }

    public async Task<SupportAuthorityTransition> ApplyReceiptAsync(
        SupportLicenseAuthority authority, SupportPayloadAuthorization payloadAuthorization,
        SupportEnvelope envelope, DateTimeOffset now,
        Action<SupportAuthorityTransition>? onTransition = null, CancellationToken token = default)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // If ApplyReceipt throws, payload authorization stays unchanged. Otherwise the
            // authorization update and the callback both finish before any other holder runs.
            var transition = authority.ApplyReceipt(envelope, now);
            payloadAuthorization.Update(transition.CommercialAuthorized);
            onTransition?.Invoke(transition);
            return transition;
        }
        finally { _gate.Release(); }
    }

    public void Dispose() => _gate.Dispose();
}
