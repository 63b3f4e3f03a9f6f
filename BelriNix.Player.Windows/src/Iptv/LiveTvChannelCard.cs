/*
 * Wraps an Xtream channel with display data for a card, deriving initials and a favorite star from
 * it.
 */
using System;
using System.Linq;

namespace BelriNix.Player.Windows.Iptv;

public sealed record LiveTvChannelCard(
    XtreamChannel Channel,
    string CategoryName,
    string QualityLabel,
    bool IsFavorite)
{
    public string StreamId => Channel.StreamId;
    public string Name => Channel.Name;

    public string Initials
    {
        get
        {
            // Words containing any non-alphanumeric character are skipped, so "Sky Sports-1 HD"
            // keeps "Sky" and "HD" and yields "SH".
            var words = Name
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(word => word.All(char.IsLetterOrDigit))
                .Take(2)
                .ToArray();

            // Blank names, or names whose words are all filtered out, fall back to "TV".
            if (words.Length == 0)
                return "TV";

            return string.Concat(words.Select(word => char.ToUpperInvariant(word[0])));
        }
    }

    public string FavoriteMark => IsFavorite ? "★" : string.Empty;
}
