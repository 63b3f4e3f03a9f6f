/*
 * Enumerations for goal calculation and rounding modes, and for player modules; members are
 * numbered implicitly from zero in declaration order.
 */
namespace BelriNix.Application.Models;

public enum GoalCalculationMode
{
    PorValor,
    Manual,
    PorPlano
}

public enum GoalRounding
{
    ParaBaixo,
    ParaCima,
    MaisProximo
}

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
    AutomaticUpdates
}
