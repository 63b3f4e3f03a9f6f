/*
 * Combines sponsor videos, templates and partner logos into one newline-joined text, one
 * pipe-separated line per item tagged with its kind, and hashes it into a lowercase hex SHA-256
 * token.
 */
using BelriNix.Application.Models;
using System.Security.Cryptography;
using System.Text;

namespace BelriNix.Player.Windows.Services;

public static class RemoteLibraryToken
{
    public static string Create(
        IEnumerable<LocalSponsorItem> sponsors,
        IEnumerable<LocalTemplateItem> templates,
        PartnerLogoRotationSettings logos)
    {
        // Deleted sponsors are left out and the rest sorted by id, so input order does not affect
        // the token.
        var videos = sponsors
            .Where(item => !item.IsDeleted)
            .OrderBy(item => item.Id)
            .Select(item => string.Join(
                '|',
                "video",
                item.Id.ToString("D"),
                item.Name,
                item.IsActive ? "1" : "0",
                item.Status,
                item.DurationSeconds,
                item.IntervalSeconds,
                item.SortOrder));
        var templateItems = templates
            .OrderBy(item => item.Id)
            .Select(item => string.Join(
                '|',
                "template",
                item.Id.ToString("D"),
                item.Name,
                item.IsActive ? "1" : "0",
                item.DisplaySeconds,
                item.IntervalSeconds,
                item.SortOrder));
        // Logos keep their list order and hash their position, so reordering them changes the
        // token; the shared rotation interval is repeated on each logo line.
        var logoItems = logos.Items
            .Select((item, index) => string.Join(
                '|',
                "logo",
                item.Id.ToString("D"),
                item.Name,
                item.IsActive ? "1" : "0",
                item.DurationSeconds,
                logos.IntervalSeconds,
                index));
        var payload = string.Join('\n', videos.Concat(templateItems).Concat(logoItems));
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
