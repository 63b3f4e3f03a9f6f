namespace BelriNix.Infrastructure.Online;

/// <summary>Cancellation fence captured before a support payload executes.</summary>
public readonly record struct SupportPayloadLease(
    long Generation,
    CancellationToken CancellationToken);

/// <summary>
/// Tracks support payload authorization as generations with a cancellation token.
/// Withdrawing authorization cancels every payload captured before it, and a later
/// re-authorization starts a new generation instead of reviving those payloads.
/// </summary>
public sealed class SupportPayloadAuthorization : IDisposable
{
    private readonly object _sync = new();
    private CancellationTokenSource _stop = new();
    private long _generation;
    private bool _authorized;

    public void Update(bool authorized)
    {
        lock (_sync)
        {
            // Repeating the current state has no effect, so the generation and any captured leases
            // stay valid.
            if (_authorized == authorized)
                return;

            _authorized = authorized;
            // The generation changes on every transition, so a lease captured before a
            // withdraw-then-reauthorise cycle no longer matches.
            _generation++;
            if (!authorized)
            {
                // The cancelled source is kept until reauthorisation. Captures made while
                // unauthorised receive a token that is already cancelled.
                _stop.Cancel();
                return;
            }

            _stop.Dispose();
            _stop = new CancellationTokenSource();
        }
    }

    public bool TryCapture(out SupportPayloadLease lease)
    {
        lock (_sync)
        {
            lease = new SupportPayloadLease(_generation, _stop.Token);
            // The lease is filled in even when this returns false, so callers must check the
            // return value.
            return _authorized;
        }
    }

    public bool IsCurrent(SupportPayloadLease lease)
    {
        lock (_sync)
        {
            // All three conditions must hold. The generation check still rejects old leases after
            // the source has been replaced.
            return _authorized && lease.Generation == _generation && !lease.CancellationToken.IsCancellationRequested;
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // After Dispose the disposed source is still stored, so Update(true) would dispose it
            // a second time and TryCapture would read its token.
            _authorized = false;
            _stop.Cancel();
            _stop.Dispose();
        }
    }
}
