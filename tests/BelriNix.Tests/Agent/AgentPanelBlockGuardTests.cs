/*
 * Tests that a stored block receipt blocks nothing unless it validates. A bad receipt must not
 * block AgentPanelBlockGuard, and a missing one must not block it or reach the player's license
 * policy through SupportLicenseAuthority.
 */
using BelriNix.Infrastructure.Online;

namespace BelriNix.Tests.Agent;

public sealed class AgentPanelBlockGuardTests
{
    [Fact]
    public void A_stored_blocking_receipt_that_does_not_validate_is_not_trusted()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "agent-blocked-receipt.json");
        var payload = Convert.ToBase64String("""{"kind":"receipt","licenseStatus":"BLOCKED"}"""u8.ToArray());
        var signature = Convert.ToBase64String(new byte[64]);
        // The payload and the key id look like a block receipt, and the test expects it to be
        // rejected anyway because it does not validate.
        File.WriteAllText(path, $$"""{"receipt":{"payload":"{{payload}}","signature":"{{signature}}","keyId":"{{SupportProtocol.KeyId}}"},"watermarkUtc":"2026-03-01T12:00:00+00:00"}""");

        Assert.False(new AgentPanelBlockGuard(Guid.NewGuid(), path).IsBlocked);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void A_stored_block_without_its_receipt_blocks_neither_the_agent_nor_the_player()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "blocked-receipt.json");
        File.WriteAllText(path, """{"watermarkUtc":"2026-03-01T12:00:00+00:00"}""");
        var policy = new BelriNix.Application.Services.RemoteLicensePolicyService();

        Assert.False(new AgentPanelBlockGuard(Guid.NewGuid(), path).IsBlocked);
        // Constructing the authority reads the same file into the policy. With no receipt in it,
        // IsEmergencyPanelBlocked must stay false.
        new SupportLicenseAuthority(Guid.NewGuid(), policy, path);
        Assert.False(policy.IsEmergencyPanelBlocked);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
