/*
 * Turns a sponsor's contract value into a monthly display goal, then measures delivery and screen
 * capacity against it. ResolveGoal picks a manual goal, a named plan's goal or the value formula
 * in CalculateMonthlyGoal. The goal feeds Summarize, whose DeliverySummary in turn feeds
 * PriorityScore. No method keeps state between calls.
 */
namespace BelriNix.Application.Services;

using System.Security.Cryptography;
using BelriNix.Application.Models;

public sealed class CommercialPlanningService
{
    public int CalculateMonthlyGoal(decimal monthlyAmount, DisplayValueRule rule)
    {
        // Negative inputs are rejected, and so is a zero reference amount, which would divide by
        // zero below. All of these cases report the amount as the bad argument.
        if (monthlyAmount < 0 || rule.ReferenceAmount <= 0 || rule.BaseDisplays < 0 || rule.Multiplier < 0)
            throw new ArgumentOutOfRangeException(nameof(monthlyAmount));
        // This is checked up front because Math.Clamp throws when its minimum exceeds its maximum.
        if (rule.Minimum > rule.Maximum)
            throw new ArgumentOutOfRangeException(nameof(rule), "A regra de valor de exibição está inválida: o mínimo não pode ser maior que o máximo.");

        var raw = (monthlyAmount / rule.ReferenceAmount) * rule.BaseDisplays * rule.Multiplier;
        // Example: amount 1500, reference 500, base 100 and multiplier 1.5 give 450. The default
        // rounding sends 12.5 to 13, not to the even 12.
        var rounded = rule.Rounding switch
        {
            GoalRounding.ParaBaixo => Math.Floor(raw),
            GoalRounding.ParaCima => Math.Ceiling(raw),
            _ => Math.Round(raw, MidpointRounding.AwayFromZero)
        };

        // decimal.ToInt32 throws OverflowException for a value beyond int range before the clamp
        // applies.
        return Math.Clamp(decimal.ToInt32(rounded), rule.Minimum, rule.Maximum);
    }

    public int ResolveGoal(LocalSponsorItem sponsor, DisplayValueRule rule, IReadOnlyCollection<CommercialPlan>? plans = null)
    {
        if (!Enum.TryParse<GoalCalculationMode>(sponsor.GoalCalculationMode, out var mode))
            return CalculateMonthlyGoal(sponsor.MonthlyAmount, rule);

        // A null or unrecognized mode string uses the formula. Manual and plan goals are floored
        // at zero, and a missing manual goal, no plan list or no exact case-sensitive name match
        // yields 0.
        return mode switch
        {
            GoalCalculationMode.Manual => Math.Max(0, sponsor.ManualMonthlyGoal ?? 0),
            GoalCalculationMode.PorPlano => Math.Max(0, plans?.FirstOrDefault(x => x.Name == sponsor.CommercialPlan)?.DisplayGoal ?? 0),
            _ => CalculateMonthlyGoal(sponsor.MonthlyAmount, rule)
        };
    }

    public DeliverySummary Summarize(int goal, int completed, DateOnly today, DateOnly start, DateOnly end, bool active = true)
    {
        var remaining = Math.Max(0, goal - completed);
        var percent = goal == 0 ? 0m : Math.Round((decimal)completed * 100 / goal, 1);
        // Days count inclusively. Example: on day 15 of a 30-day contract, expected is 50.0. With
        // goal 300 and 100 done, percent is 33.3 and 200 remain over 16 days, so daily is
        // ceil(12.5) = 13.
        var totalDays = Math.Max(1, end.DayNumber - start.DayNumber + 1);
        var elapsed = Math.Clamp(today.DayNumber - start.DayNumber + 1, 0, totalDays);
        var expected = Math.Round((decimal)elapsed * 100 / totalDays, 1);
        var remainingDays = Math.Max(1, end.DayNumber - today.DayNumber + 1);
        var daily = (int)Math.Ceiling((decimal)remaining / remainingDays);
        // The order matters: paused beats ended, then over or exact completion apply only for a
        // positive goal, then pace gaps. In the example, 33.3 + 8 = 41.3 is below 50, so the
        // status is Abaixo do ritmo.
        var status = !active ? "Campanha pausada" : today > end ? "Contrato encerrado" : completed > goal && goal > 0 ? "Meta superada" : completed == goal && goal > 0 ? "Meta cumprida" : percent + 20 < expected ? "Em risco" : percent + 8 < expected ? "Abaixo do ritmo" : "Dentro da meta";
        return new DeliverySummary(goal, completed, remaining, percent, expected, status, daily);
    }

    public ScreenCapacity CalculateCapacity(GridSafetyLimits limits, int committedDisplays)
    {
        // A closing hour at or before opening gives zero hours and so zero capacity.
        var hoursPerDay = Math.Max(0, limits.ClosingHour - limits.OpeningHour);
        var theoreticalSeconds = hoursPerDay * 3600m * limits.OperatingDaysPerMonth * limits.MaximumAdvertisingPercentage / 100m;
        var byDuration = limits.AverageAdDurationSeconds <= 0 ? 0 : (int)Math.Floor(theoreticalSeconds / limits.AverageAdDurationSeconds);
        var byFrequency = hoursPerDay * limits.OperatingDaysPerMonth * limits.MaximumAdsPerHour;
        // Example: 8 to 22 h for 30 days at 20% is 302,400 s, or 20,160 ads of 15 s. At 12 per
        // hour the limit is 5,040, so 5,040 is recommended.
        var recommended = Math.Min(byDuration, byFrequency);
        var available = Math.Max(0, recommended - committedDisplays);
        // With 6,000 committed, available is 0, usage is 119.0, overcommitted is true and the
        // excess is 960. Zero capacity reports 0 usage.
        return new ScreenCapacity(recommended, committedDisplays, available, recommended == 0 ? 0 : Math.Round((decimal)committedDisplays * 100 / recommended, 1), committedDisplays > recommended, Math.Max(0, committedDisplays - recommended));
    }

    /// <summary>
    /// Example: 16.7 points behind, 200 remaining, priority 3 and 30 idle hours give 167 + 2 + 30 +
    /// 24 = 223. Idle hours cap at 24, and a recent display subtracts 1000.
    /// </summary>
    public decimal PriorityScore(DeliverySummary delivery, int commercialPriority, TimeSpan sinceLastDisplay, bool recentlyDisplayed)
        => Math.Max(0, delivery.ExpectedPercentage - delivery.Percentage) * 10m
         + (decimal)delivery.Remaining / 100m
         + commercialPriority * 10m
         + (decimal)Math.Min(24d, sinceLastDisplay.TotalHours)
         - (recentlyDisplayed ? 1000m : 0m);

    /// <summary>
    /// The status must equal Completed exactly, and both contract dates are inclusive.
    /// </summary>
    public bool IsValidPlayback(SponsorPlaybackRecord record, int minimumVisibleSeconds, DateOnly contractStart, DateOnly contractEnd)
        => record.WasCompleted
        && !record.WasManualTest
        && record.CompletionStatus == "Completed"
        && record.DurationSeconds >= minimumVisibleSeconds
        && record.LocalDate >= contractStart
        && record.LocalDate <= contractEnd;
}
