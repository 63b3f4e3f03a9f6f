/*
 * Runs the built restart helper as a child process in a fresh temporary home and checks its exit
 * codes: 2 for bad arguments, 1 for a well-formed restart that finds no request.
 */
namespace BelriNix.Tests.RestartHelper;

public sealed class RestartHelperProgramTests
{
    private const string Helper = "NORROVIO.Player.RestartHelper.dll";

    /// <summary>
    /// The cases are no arguments, an unknown switch, two switches at once and a restart id that is
    /// not a GUID.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("--unknown")]
    [InlineData("--apply-update", "--complete-update")]
    [InlineData("--restart", "not-a-guid")]
    public void Anything_but_one_known_switch_or_a_malformed_restart_id_returns_2(params string[] args)
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Assert.Equal(2, ProgramProcess.Run(Helper, home, args));
        }
        finally { Directory.Delete(home, true); }
    }

    [Fact]
    public void Restart_with_a_well_formed_id_and_no_request_returns_1_and_marks_nothing_applied()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Assert.Equal(1, ProgramProcess.Run(Helper, home, "--restart", Guid.NewGuid().ToString()));
            // Every file the helper may have written under the temporary home is searched for the
            // word "applied".
            Assert.DoesNotContain(
                Directory.EnumerateFiles(home, "*", SearchOption.AllDirectories),
                file => File.ReadAllText(file).Contains("applied"));
        }
        finally { Directory.Delete(home, true); }
    }
}
