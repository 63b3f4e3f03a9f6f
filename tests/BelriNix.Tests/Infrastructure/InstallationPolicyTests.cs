/*
 * Checks that CanonicalInstallationPolicy refuses a player and an agent that carry the real
 * executable names but sit together in a new temporary folder, not in the installed location.
 */
using BelriNix.Infrastructure.Online;

namespace BelriNix.Tests.Infrastructure;

public sealed class InstallationPolicyTests
{
    [Fact]
    public void A_player_and_agent_outside_the_installed_folder_are_refused()
    {
        var folder = Directory.CreateTempSubdirectory("belrinix-copy-").FullName;
        var player = Path.Combine(folder, CanonicalInstallationPolicy.PlayerExecutableName);
        var agent = Path.Combine(folder, CanonicalInstallationPolicy.AgentExecutableName);
        File.WriteAllText(player, "");
        File.WriteAllText(agent, "");

        Assert.False(CanonicalInstallationPolicy.IsCanonicalPlayerPath(player));
        Assert.False(CanonicalInstallationPolicy.IsCanonicalAgentDistribution(agent, player));
        Directory.Delete(folder, true);
    }
}
