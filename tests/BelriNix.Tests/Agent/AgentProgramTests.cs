/*
 * Runs the agent as its own process with a temporary home directory, then checks the exit code and
 * what is left on disk.
 */
namespace BelriNix.Tests.Agent;

public sealed class AgentProgramTests
{
    [Fact]
    public void Agent_outside_an_installed_copy_stops_at_the_distribution_check_with_2_before_writing_data()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Assert.Equal(2, ProgramProcess.Run("NORROVIO.Player.Agent.dll", home, "--once"));
            // Only an empty data directory may remain, so any file written before the check makes
            // this fail.
            Assert.Equal([Path.Combine(home, "data")], Directory.EnumerateFileSystemEntries(home, "*", SearchOption.AllDirectories));
        }
        finally { Directory.Delete(home, true); }
    }
}
