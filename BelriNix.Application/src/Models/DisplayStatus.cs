/*
 * Statuses a display can have, from pending through active to disabled.
 */
namespace BelriNix.Application.Models;

public enum DisplayStatus
{
    Pending,
    Active,
    Maintenance,
    Disabled
}
