/*
 * Hashes each channel's id, name and category, one pipe-joined line per channel, into a lowercase
 * hex SHA-256 token.
 */
using System.Security.Cryptography;
using System.Text;

namespace BelriNix.Player.Windows.Services;

public static class RemoteChannelCatalogToken
{
    public static string Create(IEnumerable<RemoteIptvChannel> channels)
    {
        // Sorting by id makes the token ignore input order.
        var payload = string.Join(
            '\n',
            channels
                .OrderBy(item => item.Id)
                .Select(item => string.Join('|', item.Id, item.Name, item.Category)));
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
