/*
 * Immutable records for sponsor playback events and monthly charges, tied together by SponsorId.
 */
using System;

namespace BelriNix.Application.Models;

/// <summary>
/// FinishedAtUtc is nullable, so unfinished playbacks can be stored.
/// </summary>
public sealed record SponsorPlaybackRecord(
    Guid Id, Guid SponsorId, Guid? CampaignId, Guid MediaId, string DeviceId, DateTimeOffset StartedAtUtc,
    DateTimeOffset? FinishedAtUtc, DateOnly LocalDate, TimeOnly LocalTime, int DurationSeconds,
    string CompletionStatus, bool WasCompleted, bool WasManualTest, string FailureReason, string TemplateId,
    string ApplicationVersion, DateTimeOffset CreatedAtUtc);

/// <summary>
/// The record computes nothing; the amount fields are not kept consistent by it.
/// </summary>
public sealed record MonthlyCharge(Guid Id, Guid SponsorId, DateOnly CompetenceMonth, DateOnly DueDate,
    decimal OriginalAmount, decimal DiscountAmount, decimal AdditionalAmount, decimal FinalAmount,
    decimal ReceivedAmount, decimal RemainingAmount, string Status, DateTimeOffset? ReceivedAt, string Notes);
