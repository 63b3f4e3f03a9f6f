/*
 * Checks that FootballChannelFilter.Apply keeps only football channels, plus the categories of the
 * kept channels. ESPN 2 HD keeps category 3 although that category's name does not say football,
 * while NBA TV is dropped from a football category.
 */
using BelriNix.Player.Windows.Iptv;

namespace BelriNix.Tests.Player;

public sealed class IptvFootballChannelFilterTests
{
    [Fact]
    public void Only_football_channels_and_their_categories_are_kept()
    {
        XtreamCategory[] categories = [new("1", "Futebol Brasil"), new("2", "Filmes"), new("3", "Variedades")];
        XtreamChannel[] channels =
        [
            new("10", "Premiere Clubes FHD", "1", null),
            new("11", "NBA TV", "1", null),
            new("20", "Cinema Max", "2", null),
            new("30", "ESPN 2 HD", "3", null),
            new("31", "Globonews", "3", null)
        ];

        var (keptCategories, keptChannels) = FootballChannelFilter.Apply(categories, channels);

        Assert.Equal(new[] { "1", "3" }, keptCategories.Select(category => category.CategoryId));
        Assert.Equal(new[] { "10", "30" }, keptChannels.Select(channel => channel.StreamId));
    }
}
