/*
 * Playback states covering YouTube and sponsor phases, recovery and end states, plus whether the
 * screen or an operator holds authority.
 */
using BelriNix.Application.Abstractions;
using BelriNix.Application.Models;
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
