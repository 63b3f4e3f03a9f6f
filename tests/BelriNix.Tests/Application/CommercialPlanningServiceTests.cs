/*
 * Tests CalculateMonthlyGoal, which turns a monthly amount into a number of displays under a
 * DisplayValueRule and checks its inputs.
 */
using BelriNix.Application.Models;
using BelriNix.Application.Services;

namespace BelriNix.Tests.Application;

public sealed class CommercialPlanningServiceTests
{
    [Theory]
    [InlineData(1450, GoalRounding.MaisProximo, 0, 1000, 15)]
    [InlineData(1450, GoalRounding.ParaBaixo, 0, 1000, 14)]
    [InlineData(1440, GoalRounding.ParaCima, 0, 1000, 15)]
    [InlineData(1450, GoalRounding.Nearest, 0, 10, 10)]
    [InlineData(100, GoalRounding.Nearest, 5, 1000, 5)]
    public void Monthly_goal_is_amount_over_reference_times_base_rounded_then_clamped(
        double amount, GoalRounding rounding, int minimum, int maximum, int expected)
    {
        // With reference 1000 and base 10, 1450 gives 14.5, which MaisProximo rounds to 15 and
        // ParaBaixo to 14. 1440 gives 14.4, which ParaCima lifts to 15. A maximum of 10 caps 14.5,
        // and a minimum of 5 lifts 100's result of 1 to 5.
        var rule = new DisplayValueRule(1000m, 10, "Mensal", minimum, maximum, 1m, rounding);

        Assert.Equal(expected, new CommercialPlanningService().CalculateMonthlyGoal((decimal)amount, rule));
    }

    [Fact]
    public void Monthly_goal_rejects_a_negative_amount_and_a_minimum_above_the_maximum()
    {
        var service = new CommercialPlanningService();

        Assert.Throws<ArgumentOutOfRangeException>(() => service.CalculateMonthlyGoal(-1m, new DisplayValueRule()));
        Assert.Throws<ArgumentOutOfRangeException>(() => service.CalculateMonthlyGoal(100m, new DisplayValueRule(Minimum: 10, Maximum: 5)));
    }
}
