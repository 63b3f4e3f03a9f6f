/*
 * Statuses a remote command can have, from pending to executed, failed, expired or rejected.
 */
namespace BelriNix.Application.Models;

public enum RemoteCommandStatus
{
    Pending,
    Received,
    Validated,
    Executed,
    Failed,
    Expired,
    Rejected
}
