/*
 * Kinds of special message; PresenceThankYou is zero and the default.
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
    Custom,
    FreeMessage
}
