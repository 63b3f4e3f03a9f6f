/*
 * Declares a record for one message history entry and a token that fingerprints the sponsor
 * inventory, including company and contract fields, as a lowercase hex SHA-256 hash.
 */
using BelriNix.Application.Models;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelriNix.Player.Windows.Services;

public sealed record RemoteMessageHistoryItem(
    Guid Id,
    string Text,
    string Style,
    string Position,
    int DurationSeconds,
    string Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? DisplayedAtUtc,
    DateTimeOffset? CompletedAtUtc);

public static class RemoteInventoryToken
{
    public static string Create(IEnumerable<LocalSponsorItem> sponsors)
    {
        // Deleted sponsors are skipped and the rest sorted by id; a missing contract date becomes
        // an empty field, so every line keeps the same field count.
        var payload = string.Join(
            '\n',
            sponsors
                .Where(item => !item.IsDeleted)
                .OrderBy(item => item.Id)
                .Select(item => string.Join(
                    '|',
                    item.Id.ToString("D"),
                    item.Name,
                    item.Company,
                    item.IsActive ? "1" : "0",
                    item.Status,
                    item.DurationSeconds,
                    item.IntervalSeconds,
                    item.SortOrder,
                    item.ContractStart?.ToString("yyyy-MM-dd") ?? "",
                    item.ContractEnd?.ToString("yyyy-MM-dd") ?? "",
                    item.ContractActive ? "1" : "0")));
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
