namespace BelriNix.Player.Windows.Services;

/// <summary>
/// What the admin window shows about the screen: its state line, the content and sponsor on it,
/// when that was last read, whether it is live and whether its audio is muted.
/// </summary>
public sealed record ScreenPreviewSnapshot(string State, string ContentName, string? SponsorName, DateTimeOffset UpdatedAt, bool IsLive, bool IsMuted);
