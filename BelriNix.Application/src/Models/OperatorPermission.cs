/*
 * Permissions an operator can hold, covering display control, media navigation, schedules, message
 * approval, devices and license status.
 */
namespace BelriNix.Application.Models;

public enum OperatorPermission
{
    ViewStatus,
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
    ManageSchedules,
    ApproveMessages,
    ManageMobileDevices,
    ViewLicenseStatus
}
