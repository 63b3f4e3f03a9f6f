/*
 * Element kinds a template can hold; Logo is the zero default.
 */
namespace BelriNix.Application.Models;

public enum TemplateElementType
{
    Logo,
    Text,
    Clock,
    Date,
    BottomBar,
    Frame,
    QrCode,
    SponsorBar,
    ClockPanel
}
