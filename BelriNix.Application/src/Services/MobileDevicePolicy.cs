/*
 * A device may register only while approved and limbo devices together number fewer than the
 * limit; with a limit of 3, two approved plus one limbo device blocks registration.
 */
using BelriNix.Application.Models;
namespace BelriNix.Application.Services;
public static class MobileDevicePolicy
{public static bool CanRegister(IReadOnlyList<AuthorizedMobileDevice> existing,MobileAccessLimits limits)=>existing.Count(x=>x.Status is MobileDeviceStatus.Approved or MobileDeviceStatus.Limbo)<limits.MaxMobileDevices;}
