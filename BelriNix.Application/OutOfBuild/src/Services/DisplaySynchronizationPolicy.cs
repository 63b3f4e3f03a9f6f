/*
 * Decides when a player should jump to an authoritative position, ignoring small drift and spacing
 * corrections apart. Each ShouldCorrect call is one observation that updates the run of drifting
 * checks and the last correction time.
 */
namespace BelriNix.Application.Services;

public sealed class DisplaySynchronizationPolicy
{
    public TimeSpan SoftTolerance { get; init; } = TimeSpan.FromSeconds(8);
    public TimeSpan HardTolerance { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan CorrectionCooldown { get; init; } = TimeSpan.FromMinutes(1);
    public int RequiredPersistentChecks { get; init; } = 4;

    private DateTimeOffset _lastCorrection = DateTimeOffset.MinValue;
    private int _persistentDriftChecks;

    public void ResetObservation()
        => _persistentDriftChecks = 0;

    public bool ShouldCorrect(
        double authoritySeconds,
        double displaySeconds,
        DateTimeOffset now)
    {
        var drift = Math.Abs(authoritySeconds - displaySeconds);

        if (drift < SoftTolerance.TotalSeconds)
        {
            _persistentDriftChecks = 0;
            return false;
        }

        _persistentDriftChecks++;

        // Drifting checks keep counting during the cooldown, so a correction can fire on the first
        // call after it ends.
        if (now - _lastCorrection < CorrectionCooldown)
            return false;

        var largeJump = drift >= HardTolerance.TotalSeconds;

        // With the defaults, a 10 s drift needs four consecutive checks, while 20 s or more
        // corrects at once.
        if (!largeJump && _persistentDriftChecks < RequiredPersistentChecks)
            return false;

        _persistentDriftChecks = 0;
        _lastCorrection = now;

        return true;
    }
}
