/*
 * Turns a sponsor's monthly amount into a whole-number display goal, then measures delivery
 * against the contract's calendar days and a screen's monthly capacity. Summarize produces the
 * DeliverySummary that PriorityScore consumes, so ranking depends on the expected-versus-actual
 * percentages computed there. IsValidPlayback decides which playback records may count as
 * completed displays. DisplaySynchronizationPolicy is separate and stateful: it keeps a drift
 * counter and the time of the last correction, and ShouldCorrect updates both on each call, so one
 * instance should follow one display.
 */
using BelriNix.Application.Models;

namespace BelriNix.Application.Services;

/// <summary>
/// Calcula carteiras, capacidade real e exibições necessárias com inteiros,
/// preservando confiabilidade contra variações de tempo e ponto flutuante.
/// </summary>
public sealed class CommercialPlanningService
{
    /// <summary>
    /// Goal is amount divided by the reference amount, times base displays and multiplier, rounded
    /// per the rule and clamped to its range; e.g. 1500 / 1000 × 100 × 1 = 150, then limited to
    /// Minimum..Maximum.
    /// </summary>
    public int CalculateMonthlyGoal(decimal monthlyAmount, DisplayValueRule rule)
    {
        // A zero reference amount would divide by zero, so only positive references pass; negative
        // amounts, bases or multipliers are rejected too.
        if (monthlyAmount < 0 || rule.ReferenceAmount <= 0 || rule.BaseDisplays < 0 || rule.Multiplier < 0)
            throw new ArgumentOutOfRangeException(nameof(monthlyAmount));
        if (rule.Minimum > rule.Maximum)
            throw new ArgumentOutOfRangeException(nameof(rule), "A regra de valor de exibição está inválida: o mínimo não pode ser maior que o máximo.");
        var raw = monthlyAmount / rule.ReferenceAmount * rule.BaseDisplays * rule.Multiplier;
        // Any rounding value other than the two named ones rounds half away from zero, so 2.5
        // becomes 3.
        var rounded = rule.Rounding switch
        {
            GoalRounding.ParaBaixo => decimal.Floor(raw),
            GoalRounding.ParaCima => decimal.Ceiling(raw),
            _ => decimal.Round(raw, 0, MidpointRounding.AwayFromZero)
        };
        // decimal.ToInt32 throws OverflowException for results outside the int range before the
        // clamp is reached.
        return Math.Clamp(decimal.ToInt32(rounded), rule.Minimum, rule.Maximum);
    }

    public int ResolveGoal(
        LocalSponsorItem sponsor,
        DisplayValueRule rule,
        IReadOnlyCollection<CommercialPlan>? plans = null)
    {
        // A mode string that does not parse falls back to the amount formula, as does any parsed
        // mode other than Manual and PorPlano.
        if (Enum.TryParse<GoalCalculationMode>(sponsor.GoalCalculationMode, out var mode))
        {
            return mode switch
            {
                GoalCalculationMode.Manual => Math.Max(0, sponsor.ManualMonthlyGoal ?? 0),
                GoalCalculationMode.PorPlano => Math.Max(0, plans?.FirstOrDefault(x => x.Name == sponsor.CommercialPlan)?.DisplayGoal ?? 0),
                _ => CalculateMonthlyGoal(sponsor.MonthlyAmount, rule)
            };
        }
        return CalculateMonthlyGoal(sponsor.MonthlyAmount, rule);
    }

    /// <summary>
    /// Dates count inclusively. Example: a 30-day contract on day 10 gives elapsed 10 and expected
    /// 33.3%; with 21 days left and 60 remaining, required daily is ceil(60/21) = 3.
    /// </summary>
    public DeliverySummary Summarize(
        int goal,
        int completed,
        DateOnly today,
        DateOnly start,
        DateOnly end,
        bool active = true)
    {
        var remaining = Math.Max(0, goal - completed);
        var percentage = goal == 0 ? 0m : Math.Round(completed * 100m / goal, 1);
        // Floors at one day so an end before start cannot divide by zero.
        var total = Math.Max(1, end.DayNumber - start.DayNumber + 1);
        // Before start this is 0 and after end it caps at total, keeping expected within 0..100.
        var elapsed = Math.Clamp(today.DayNumber - start.DayNumber + 1, 0, total);
        var expected = Math.Round(elapsed * 100m / total, 1);
        // After the end date this stays 1, so the required daily count equals everything still
        // remaining.
        var daysLeft = Math.Max(1, end.DayNumber - today.DayNumber + 1);
        var required = (int)Math.Ceiling(remaining / (decimal)daysLeft);
        // Order sets precedence: paused, then ended, then surpassed or met (only for positive
        // goals), then lag over 20 points, then over 8 points.
        var status = !active ? "Campanha pausada"
            : today > end ? "Contrato encerrado"
            : completed > goal && goal > 0 ? "Meta superada"
            : completed == goal && goal > 0 ? "Meta cumprida"
            : percentage + 20m < expected ? "Em risco"
            : percentage + 8m < expected ? "Abaixo do ritmo"
            : "Dentro da meta";
        return new(goal, completed, remaining, percentage, expected, status, required);
    }

    /// <summary>
    /// Capacity is the smaller of a time limit and a frequency limit. Example: hours 8–22 (14 h),
    /// 30 days, 10%, 30 s ads gives 151200 s / 30 = 5040; at 6 ads per hour 14 × 30 × 6 = 2520, so
    /// total is 2520.
    /// </summary>
    public ScreenCapacity CalculateCapacity(GridSafetyLimits limits, int committedDisplays)
    {
        // A closing hour at or before opening gives zero hours and therefore zero capacity.
        var activeHours = Math.Max(0, limits.ClosingHour - limits.OpeningHour);
        var maximumSeconds = activeHours * 3600m * limits.OperatingDaysPerMonth
            * limits.MaximumAdvertisingPercentage / 100m;
        var byTime = limits.AverageAdDurationSeconds <= 0 ? 0
            : (int)decimal.Floor(maximumSeconds / limits.AverageAdDurationSeconds);
        var byFrequency = activeHours * limits.OperatingDaysPerMonth * limits.MaximumAdsPerHour;
        var total = Math.Min(byTime, byFrequency);
        var available = Math.Max(0, total - committedDisplays);
        // Can exceed 100 when overbooked; the last two values flag that and give the excess.
        var percentage = total == 0 ? 0m : Math.Round(committedDisplays * 100m / total, 1);
        return new(total, committedDisplays, available, percentage, committedDisplays > total, Math.Max(0, committedDisplays - total));
    }

    /// <summary>
    /// Example: expected 50 vs 40% adds 100, 200 remaining adds 2, priority 3 adds 30, 5 hours
    /// waiting adds 5, totalling 137; a recent display subtracts 1000, outweighing typical scores.
    /// </summary>
    public decimal PriorityScore(
        DeliverySummary delivery,
        int commercialPriority,
        TimeSpan sinceLastDisplay,
        bool recentlyDisplayed)
    {
        var lateness = Math.Max(0m, delivery.ExpectedPercentage - delivery.Percentage);
        var backlog = delivery.Remaining / 100m;
        // Waiting stops adding after 24 hours.
        var waiting = (decimal)Math.Min(24d, sinceLastDisplay.TotalHours);
        var recentPenalty = recentlyDisplayed ? 1000m : 0m;
        return lateness * 10m + backlog + commercialPriority * 10m + waiting - recentPenalty;
    }

    /// <summary>
    /// Every condition must hold; the contract dates are inclusive and the status text must equal
    /// "Completed" exactly, case included.
    /// </summary>
    public bool IsValidPlayback(
        SponsorPlaybackRecord record,
        int minimumVisibleSeconds,
        DateOnly contractStart,
        DateOnly contractEnd) => record.WasCompleted && !record.WasManualTest
        && record.CompletionStatus == "Completed"
        && record.DurationSeconds >= minimumVisibleSeconds
        && record.LocalDate >= contractStart && record.LocalDate <= contractEnd;
}

/// <summary>
/// Evita salto imediato pela metade e limita correções frequentes do vídeo.
/// </summary>
public sealed class DisplaySynchronizationPolicy
{
    /// <summary>
    /// MinValue lets the first correction pass the cooldown check.
    /// </summary>
    private DateTimeOffset _lastCorrection = DateTimeOffset.MinValue;
    /// <summary>
    /// Counts consecutive checks outside the soft tolerance.
    /// </summary>
    private int _persistentDriftChecks;
    public TimeSpan SoftTolerance { get; init; } = TimeSpan.FromSeconds(8);
    public TimeSpan HardTolerance { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan CorrectionCooldown { get; init; } = TimeSpan.FromMinutes(1);
    public int RequiredPersistentChecks { get; init; } = 4;

    /// <summary>
    /// Clears only the drift counter; the cooldown from the last correction still applies.
    /// </summary>
    public void ResetObservation() => _persistentDriftChecks = 0;

    public bool ShouldCorrect(
        double authoritySeconds,
        double displaySeconds,
        DateTimeOffset now)
    {
        var delta = Math.Abs(authoritySeconds - displaySeconds);
        if (delta < SoftTolerance.TotalSeconds)
        {
            _persistentDriftChecks = 0;
            return false;
        }
        // The counter keeps growing during cooldown, so moderate drift that outlasted it can be
        // corrected on the next check after cooldown ends.
        _persistentDriftChecks++;
        if (now - _lastCorrection < CorrectionCooldown) return false;
        // Drift at or above the hard tolerance skips the persistence requirement; with defaults,
        // 10 s of drift needs four straight checks, 25 s needs none.
        if (delta < HardTolerance.TotalSeconds && _persistentDriftChecks < RequiredPersistentChecks) return false;
        _persistentDriftChecks = 0;
        _lastCorrection = now;
        return true;
    }
}
