/*
 * States of a mobile device; Pending is zero and the default.
 */
namespace BelriNix.Application.Models;

public enum MobileDeviceStatus
{
    Pending,
    Authorized,
    Revoked,
    Blocked,
    Expired,
    Approved,
    Limbo
}
