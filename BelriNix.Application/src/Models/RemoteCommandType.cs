/*
 * Commands that can be sent remotely, from display and playback control to restarting the
 * application.
 */
namespace BelriNix.Application.Models;

public enum RemoteCommandType
{
    StartDisplay,
    StopDisplay,
    Play,
    Pause,
    Next,
    Previous,
    OpenVideo,
    OpenPlaylist,
    ShowSponsor,
    ShowMessage,
    RefreshStatus,
    RestartApplication
}
