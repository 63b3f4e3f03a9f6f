/*
 * Enumerations for displayed content: its kind, its status from draft through approval and
 * scheduling to display, and whether it came from the admin panel or a QR code.
 */
namespace BelriNix.Application.Models;

public enum DisplayContentType
{
    YouTube,
    Sponsor,
    LocalVideo,
    Image,
    Institutional,
    SpecialMessage
}

public enum DisplayMessageStatus
{
    Draft,
    PendingApproval,
    Approved,
    Rejected,
    Scheduled,
    Displayed,
    Cancelled
}

public enum DisplayMessageSource
{
    AdminPanel,
    QrCode
}
