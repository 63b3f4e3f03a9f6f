namespace BelriNix.Player.Windows.SponsorPlayback;

/// <summary>Evento observável da reprodução de patrocinador.</summary>
public sealed record SponsorPlaybackStateChangedEventArgs(SponsorPlaybackState State, Guid? VideoId);

/// <summary>Evento observável do controlador de janela da sobreposição.</summary>
public sealed record SponsorOverlayWindowEventArgs(string EventName, OverlayBounds? Bounds = null, string? ErrorCode = null);
