/*
 * Lists connection outcomes for the messages service; Unknown is the zero default.
 */
namespace BelriNix.Application.Models;

public enum NetlifyMessagesConnectionState
{
    Unknown,
    Connected,
    Connecting,
    NetworkError,
    Unauthorized,
    InstallationNotRegistered,
    LicenseBlocked,
    ServiceError,
    ServiceDisabled
}
