/*
 * Checks that DisplayResolutionCatalog.GetOptions puts the detected size first and not as custom,
 * lists no size twice, and ends with the custom entry. It does this for a common size and an
 * unusual one.
 */
using BelriNix.Player.Windows.Services;

namespace BelriNix.Tests.Player;

public sealed class DisplayResolutionCatalogTests
{
    [Theory]
    [InlineData(1920, 1080)]
    [InlineData(1536, 384)]
    public void GetOptions_offers_the_detected_size_first_without_duplicates_and_the_custom_entry_last(int width, int height)
    {
        var options = DisplayResolutionCatalog.GetOptions(@"\\.\DISPLAY2", width, height);

        Assert.Equal((width, height, false), (options[0].Width, options[0].Height, options[0].IsCustom));
        Assert.Equal(options.Count, options.Select(option => (option.Width, option.Height)).Distinct().Count());
        Assert.True(options[^1].IsCustom);
    }
}
