/*
 * Two immutable records with defaults: settings pairing a reference amount with base displays,
 * bounds, multiplier and rounding, and a commercial plan's amount, goal, duration and priority.
 */
namespace BelriNix.Application.Models;

public sealed record DisplayValueRule(
    decimal ReferenceAmount = 100m,
    int BaseDisplays = 300,
    string Period = "Mensal",
    int Minimum = 0,
    int Maximum = 100_000,
    decimal Multiplier = 1m,
    GoalRounding Rounding = GoalRounding.MaisProximo);

public sealed record CommercialPlan(
    string Name,
    decimal SuggestedAmount,
    int DisplayGoal,
    int DurationSeconds,
    int Priority,
    string AllowedHours = "",
    string? DefaultTemplate = null);
