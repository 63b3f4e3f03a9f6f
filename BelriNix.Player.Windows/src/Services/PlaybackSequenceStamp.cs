namespace BelriNix.Player.Windows.Services;

/// <summary>
/// Marks an operator command with the screen session it belongs to and its place in that
/// session's order; the screen applies only stamps newer than the last one it applied.
/// </summary>
public readonly record struct PlaybackSequenceStamp(Guid SessionId, long Sequence);
