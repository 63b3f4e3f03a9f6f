using BelriNix.Application.Services;

namespace BelriNix.Application.Models;

/// <summary>
/// Estado público compartilhado do player, consumido pela /display.
/// O snapshot agora carrega a autoridade e a versão da sessão ativa.
/// O contrato anterior permanece disponível para compatibilidade com chamadas antigas.
/// </summary>
public sealed record SharedPlaybackState(
    string? CurrentUrl,
    string? CurrentVideoId,
    string? CurrentPlaylistId,
    int? CurrentPlaylistIndex,
    string CurrentTitle,
    double CurrentPosition,
    double Duration,
    string PlaybackStatus,
    bool IsAutoplayEnabled,
    int Volume,
    bool IsDisplayOpen,
    bool IsSponsorVisible,
    Guid? CurrentSponsorId,
    bool IsSpecialMessageVisible,
    DateTimeOffset UpdatedAtUtc,
    Guid SynchronizationSessionId = default,
    long SynchronizationSequence = 0,
    PlaybackAuthority SynchronizationAuthority = PlaybackAuthority.Operator)
{
    /// <summary>
    /// Case is ignored, so "Playing" and "PLAYING" also count; any other status, including an empty
    /// string, reads as not playing. A null status would throw here, since the record does not
    /// guard it.
    /// </summary>
    public bool IsPlaying => PlaybackStatus.Equals(
        "playing",
        StringComparison.OrdinalIgnoreCase);
}
