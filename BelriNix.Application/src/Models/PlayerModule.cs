/*
 * Feature modules of the player; values count from zero in declaration order, with LocalMedia as
 * the default.
 */
namespace BelriNix.Application.Models;

public enum PlayerModule
{
    LocalMedia,
    WebVideo,
    LiveTv,
    Campaigns,
    DigitalSignage,
    PublicMessages,
    Scheduling,
    RemoteContent,
    RemoteSupport,
    Analytics,
    AutomaticUpdates,
    Dashboard,
    FutebolTv,
    CampaignLoop,
    MediaCenter,
    Personalization,
    Messages,
    Reports,
    Iptv
}
