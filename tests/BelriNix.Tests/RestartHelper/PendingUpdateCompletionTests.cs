/*
 * Checks that a pending player update survives a start on an older version and is cleared once the
 * target version runs: the marker, envelope and installer files are all removed.
 */
using BelriNix.Infrastructure.Online;

namespace BelriNix.Tests.RestartHelper;

public sealed class PendingUpdateCompletionTests
{
    [Fact]
    public void The_pending_update_is_kept_below_the_target_version_and_cleared_once_it_is_reached()
    {
        // On Linux the machine-wide configuration root is a fixed folder, so the test removes what it made.
        var vendorFolder = Path.GetFullPath(Path.Combine(PlayerAutomaticUpdate.Root, "..", "..", ".."));
        // Recording whether the folder already existed lets cleanup remove it only when this test
        // created it.
        var existed = Directory.Exists(vendorFolder);
        try
        {
            PlayerAutomaticUpdate.MarkInstalling("2.0.0");
            File.WriteAllText(PlayerAutomaticUpdate.PendingEnvelopePath, "{}");
            File.WriteAllText(PlayerAutomaticUpdate.InstallerPath, "installer");

            // 1.9.9 is below the 2.0.0 being installed, so nothing is completed and the envelope
            // stays.
            Assert.False(PlayerAutomaticUpdate.CompleteIfInstalled("1.9.9"));
            Assert.True(File.Exists(PlayerAutomaticUpdate.PendingEnvelopePath));

            Assert.True(PlayerAutomaticUpdate.CompleteIfInstalled("2.0.0"));
            Assert.False(File.Exists(PlayerAutomaticUpdate.PendingEnvelopePath));
            Assert.False(File.Exists(PlayerAutomaticUpdate.InstallingVersionPath));
            Assert.False(File.Exists(PlayerAutomaticUpdate.InstallerPath));
        }
        finally
        {
            // Pending state is cleared even when an assertion fails, so no stale update leaks into
            // later runs.
            PlayerAutomaticUpdate.ClearPending();
            if (!existed && Directory.Exists(vendorFolder)) Directory.Delete(vendorFolder, true);
        }
    }
}
