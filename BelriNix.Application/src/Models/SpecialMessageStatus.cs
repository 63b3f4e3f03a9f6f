/*
 * Lifecycle states of a special message; Draft is the zero default.
 */
namespace BelriNix.Application.Models;

public enum SpecialMessageStatus
{
    Draft,
    Scheduled,
    Waiting,
    Displaying,
    Completed,
    Cancelled,
    Failed,
    Pending,
    Displayed,
    Archived
}
