namespace BelriNix.Player.Windows.Iptv;

/// <summary>
/// Runs the LibVLC calls of the player one at a time on the thread pool, so blocking native calls
/// never run on the UI thread and never overlap.
/// </summary>
public sealed class NativePlaybackQueue
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Waits for the previous work to finish, then runs this one; the token only cancels the wait.</summary>
    public async Task RunAsync(Func<Task> work, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await Task.Run(work, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
