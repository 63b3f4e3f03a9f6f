/*
 * Kinds of content a display can show, including YouTube and sponsors.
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
