/*
 * Rounding choices for goals; ParaBaixo is zero and the default value.
 */
namespace BelriNix.Application.Models;

public enum GoalRounding
{
    ParaBaixo,
    ParaCima,
    MaisProximo,
    Nearest
}
