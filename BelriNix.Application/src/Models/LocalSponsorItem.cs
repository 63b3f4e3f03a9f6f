/*
 * Holds one locally stored sponsor media item together with its contract, billing, goal and daily
 * schedule data, as a single immutable record.
 */
namespace BelriNix.Application.Models;

/// <summary>
/// Parameters from ThumbnailPath onward are optional and take the listed defaults when omitted,
/// such as DueDay 10 and ContractActive true. Equality compares every parameter, and changes are
/// made as copies with "with".
/// </summary>
public sealed record LocalSponsorItem(
    Guid Id,
    Guid MediaAssetId,
    string Name,
    string OriginalName,
    string LocalPath,
    string Sha256,
    long SizeBytes,
    string OriginalFormat,
    int DurationSeconds,
    int IntervalSeconds,
    bool IsActive,
    int SortOrder,
    string Status,
    string? ThumbnailPath = null,
    string Company = "",
    string ContactName = "",
    string WhatsApp = "",
    decimal MonthlyAmount = 0m,
    DateOnly? ContractStart = null,
    DateOnly? ContractEnd = null,
    int DueDay = 10,
    bool ContractActive = true,
    int CommercialPriority = 0,
    string GoalCalculationMode = "PorValor",
    int? ManualMonthlyGoal = null,
    string? CommercialPlan = null,
    int MonthlyGoal = 0,
    string Notes = "",
    bool IsDeleted = false,
    string SchedulePreset = "Todos os dias",
    TimeOnly? DailyStart = null,
    TimeOnly? DailyEnd = null);
