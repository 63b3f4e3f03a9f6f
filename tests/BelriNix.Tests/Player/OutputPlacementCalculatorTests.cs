/*
 * Checks that the output placement calculation and its reverse lookup agree for a 1280x720 output
 * on a 1920x1080 screen, and that an offset matching no named placement gets the custom label.
 */
using BelriNix.Player.Windows.Services;

namespace BelriNix.Tests.Player;

public sealed class OutputPlacementCalculatorTests
{
    [Theory]
    [InlineData("Superior esquerdo", 0, 0)]
    [InlineData("Superior direito", 640, 0)]
    [InlineData("Inferior esquerdo", 0, 360)]
    [InlineData("Inferior direito", 640, 360)]
    [InlineData("Centro superior", 320, 0)]
    [InlineData("Centro inferior", 320, 360)]
    [InlineData("Centro da tela", 320, 180)]
    public void Calculate_places_the_output_and_Identify_gives_the_name_back(string placement, int x, int y)
    {
        // The spare room is 1920-1280=640 by 1080-720=360, so the centred cases use half of it:
        // 320 across and 180 down.
        Assert.Equal((x, y), OutputPlacementCalculator.Calculate(placement, 1920, 1080, 1280, 720));
        Assert.Equal(placement, OutputPlacementCalculator.Identify(1920, 1080, 1280, 720, x, y));
    }

    [Fact]
    public void Identify_calls_offsets_of_no_named_placement_Personalizado()
    {
        Assert.Equal("Personalizado", OutputPlacementCalculator.Identify(1920, 1080, 1280, 720, 10, 0));
    }
}
