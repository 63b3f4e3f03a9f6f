/*
 * Confirms that a restart request refers to the running Player executable in the helper directory,
 * started at the same time, and returns that executable's full path.
 */
using System.IO;

namespace BelriNix.Infrastructure.Online;

public static class SupportRestartPolicy
{
    public static string ValidateTarget(SupportRestartRequest request, string helperDirectory,
        string runningPath, long startedUtcTicks)
    {
        var expected = Path.GetFullPath(Path.Combine(helperDirectory, "NORROVIO.Player.exe"));
        // Paths are compared after full resolution and without regard to case, and the start ticks
        // must match exactly.
        if (!Path.GetFullPath(request.PreviousExecutable).Equals(expected, StringComparison.OrdinalIgnoreCase)
            || !Path.GetFullPath(runningPath).Equals(expected, StringComparison.OrdinalIgnoreCase)
            || request.ParentStartedUtcTicks != startedUtcTicks || request.ParentPid <= 0)
            throw new InvalidDataException("Recovery process identity mismatch.");
        return expected;
    }
}
