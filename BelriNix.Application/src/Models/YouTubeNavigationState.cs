namespace BelriNix.Application.Models;

/// <summary>
/// Representa a navegação atual desejada para o player do YouTube.
/// A posição usa segundos porque é o formato mais simples para transferência entre Avalonia e WebView.
/// </summary>
public sealed record YouTubeNavigationState(
    string? VideoId,
    string? PlaylistId,
    int? PlaylistIndex,
    double CurrentPositionSeconds,
    string PlaybackStatus,
    string SourceUrl,
    DateTimeOffset UpdatedAtUtc)
{
    /// <summary>
    /// Os campos de playlist do app continuam 1-based, porque é a forma usada pela tela.
    /// A API embutida do YouTube usa loadPlaylist(..., index) como base 0.
    /// </summary>
    public int? IFramePlaylistIndex => PlaylistIndex is { } index ? index - 1 : null;
}
