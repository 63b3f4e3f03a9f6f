/*
 * States a display message can take; Draft, value zero, is the default.
 */
namespace BelriNix.Application.Models;

public enum DisplayMessageStatus
{
    Draft,
    PendingApproval,
    Approved,
    Rejected,
    Scheduled,
    Displayed,
    Cancelled,
    Exibida,
    Displaying,
    Active
}
