/*
 * Enumerations for playback state, from starting through YouTube and sponsor playback to faults,
 * and whether screen or operator holds authority.
 */
using BelriNix.Domain.Entities;

namespace BelriNix.Application.Services;

public enum PlaybackState
{
    Starting,
    LoadingYouTube,
    PlayingYouTube,
    PreparingSponsor,
    PlayingSponsor,
    Recovering,
    Offline,
    Stopped,
    Faulted
}

public enum PlaybackAuthority
{
    Screen,
    Operator
}
