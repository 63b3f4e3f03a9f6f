using BelriNix.Application.Services;

namespace BelriNix.Player.Windows.Services;

/// <summary>
/// Who owns YouTube playback, the operator's preview or the screen itself, and the order of the
/// operator's commands within one screen session. Each new screen window starts a new session.
/// </summary>
public sealed class PlaybackSynchronizationSession
{
    private readonly object _sync = new();
    private Guid _sessionId = Guid.NewGuid();
    private long _sequence;

    /// <summary>The screen plays on its own until the operator claims playback.</summary>
    public PlaybackAuthority Authority { get; private set; } = PlaybackAuthority.Screen;

    /// <summary>
    /// A fresh session id, with the sequence back at 0 and playback back with the screen.
    /// </summary>
    public Guid StartNewSession()
    {
        lock (_sync)
        {
            _sessionId = Guid.NewGuid();
            _sequence = 0;
            Authority = PlaybackAuthority.Screen;
            return _sessionId;
        }
    }

    public void YieldToScreen()
    {
        lock (_sync) Authority = PlaybackAuthority.Screen;
    }

    /// <summary>
    /// Gives playback to the operator and stamps the command with the next number of the current
    /// session, so each stamp is newer than every earlier one of that session.
    /// </summary>
    public PlaybackSequenceStamp CreateOperatorStamp()
    {
        lock (_sync)
        {
            Authority = PlaybackAuthority.Operator;
            return new PlaybackSequenceStamp(_sessionId, ++_sequence);
        }
    }
}
