/*
 * Checks that the restart policy accepts only the player executable in the install folder whose
 * start time matches the one recorded in the request.
 */
using BelriNix.Infrastructure.Online;

namespace BelriNix.Tests.RestartHelper;

public sealed class SupportRestartPolicyTests
{
    /// <summary>
    /// The folder is resolved against the current directory; it only names a path and is never
    /// created.
    /// </summary>
    private static readonly string Directory = Path.GetFullPath("install");
    private static readonly string Player = Path.Combine(Directory, "NORROVIO.Player.exe");

    /// <summary>
    /// The 1000 is the start time the checks compare against; the player path sits inside the
    /// install folder.
    /// </summary>
    private static SupportRestartRequest Request()
        => new(new SupportEnvelope("p", "s", SupportProtocol.KeyId), Guid.NewGuid(), 42, 1000, Player);

    [Fact]
    public void The_target_is_the_player_beside_the_helper_with_the_recorded_start_time()
    {
        Assert.Equal(Player, SupportRestartPolicy.ValidateTarget(Request(), Directory, Player, 1000));
    }

    [Theory]
    [InlineData("Other.exe", 1000)]
    [InlineData("NORROVIO.Player.exe", 1001)]
    public void Another_executable_or_start_time_is_refused(string running, long startedTicks)
    {
        Assert.Throws<InvalidDataException>(() => SupportRestartPolicy.ValidateTarget(
            Request(), Directory, Path.Combine(Directory, running), startedTicks));
    }
}
