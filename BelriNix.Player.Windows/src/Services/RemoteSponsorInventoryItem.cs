/*
 * Holds one inventory entry as an immutable record with timing, ordering and optional contract
 * dates.
 */
namespace BelriNix.Player.Windows.Services;

/// <summary>
/// Record equality compares all thirteen fields, and either contract date may be null.
/// </summary>
public sealed record RemoteSponsorInventoryItem(
  Guid Id,
  string Name,
  string Company,
  bool Active,
  string Status,
  int DurationSeconds,
  int IntervalSeconds,
  int SortOrder,
  string MediaType,
  DateOnly? ContractStart,
  DateOnly? ContractEnd,
  bool ContractActive,
  bool IsCurrent);
