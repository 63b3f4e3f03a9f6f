/*
 * Immutable records that carry single finance entries, aggregated dashboard figures and a
 * filtered, paged playback query. They hold data only and get value-based equality from being
 * records.
 */
namespace BelriNix.Application.Models;

public sealed record FinancialEntry(
    Guid Id,
    string Name,
    decimal Amount,
    DateOnly Date,
    string Category,
    bool IsRecurring,
    string Notes,
    bool IsExpense,
    bool IsPaid
);

public sealed record FinancialDashboard(
    decimal MonthlyContractedRevenue,
    decimal ReceivedRevenue,
    decimal PendingRevenue,
    decimal QuarterlyRevenue,
    decimal SemiannualRevenue,
    decimal AnnualRevenue,
    int ActiveSponsors,
    decimal AverageTicket,
    int CommittedDisplays,
    int DeliveredDisplays,
    int ContractsAtRisk
);

/// <summary>
/// Only From and To must be given; every other filter defaults to null, and paging defaults to Page
/// 1 with PageSize 50.
/// </summary>
public sealed record PlaybackQuery(
    DateOnly From,
    DateOnly To,
    Guid? SponsorId = null,
    string? Status = null,
    string? DeviceId = null,
    bool? WasManualTest = null,
    string? Search = null,
    int Page = 1,
    int PageSize = 50
);
