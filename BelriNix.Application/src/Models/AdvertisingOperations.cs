/*
 * Declares records carrying advertising grid limits with defaults, delivery progress figures and
 * screen capacity figures.
 */
namespace BelriNix.Application.Models;

/// <summary>
/// Any omitted argument takes its default, so a bare instance allows 12 ads per hour between hours
/// 8 and 23.
/// </summary>
public sealed record GridSafetyLimits(
    int MinimumSponsorIntervalSeconds = 180,
    int MaximumAdsPerHour = 12,
    int MaximumConsecutiveAds = 1,
    int MaximumSponsorMinutesPerHour = 15,
    decimal MaximumAdvertisingPercentage = 25,
    int MinimumSameSponsorPauseSeconds = 180,
    int OpeningHour = 8,
    int ClosingHour = 23,
    int OperatingDaysPerMonth = 30,
    int AverageAdDurationSeconds = 20);

public sealed record DeliverySummary(int Goal, int Completed, int Remaining, decimal Percentage, decimal ExpectedPercentage, string Status, int ApproximateDailyGoal);

/// <summary>
/// Values are stored as passed, and nothing here derives AvailableDisplays or Deficit from the
/// other counts.
/// </summary>
public sealed record ScreenCapacity(int EstimatedMonthlyDisplays, int CommittedDisplays, int AvailableDisplays, decimal OccupancyPercentage, bool IsOverCapacity, int Deficit);
