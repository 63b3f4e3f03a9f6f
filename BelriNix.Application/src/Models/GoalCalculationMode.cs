/*
 * Three modes for how a goal is calculated, including Manual.
 */
namespace BelriNix.Application.Models;

public enum GoalCalculationMode
{
    PorValor,
    Manual,
    PorPlano
}
