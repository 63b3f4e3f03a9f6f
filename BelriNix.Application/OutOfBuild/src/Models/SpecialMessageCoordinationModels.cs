/*
 * Enumerations for the kind of a special message and its progress from draft to completion,
 * cancellation or failure.
 */
namespace BelriNix.Application.Models;

public enum SpecialMessageType
{
    PresenceThankYou,
    Welcome,
    Birthday,
    Congratulations,
    Tribute,
    Reservation,
    Custom
}

public enum SpecialMessageStatus
{
    Draft,
    Scheduled,
    Waiting,
    Displaying,
    Completed,
    Cancelled,
    Failed
}
