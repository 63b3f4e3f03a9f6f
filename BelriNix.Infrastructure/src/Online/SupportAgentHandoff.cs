/*
 * Stops a leftover agent process that belongs to a previous player install. Candidates are found
 * by process name and kept only if they run in the current process's session and their executable
 * sits beside previousPlayer. Each match is then killed along with its process tree and awaited,
 * and failure to stop it throws IOException.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace BelriNix.Infrastructure.Online;

public static class SupportAgentHandoff
{
    public static bool IsExpectedPreviousAgent(
        string previousPlayer, string candidateAgent, int candidateSessionId, int coordinatorSessionId)
    {
        if (candidateSessionId != coordinatorSessionId) return false;
        try
        {
            // Both paths are normalized and compared ignoring case. A root previousPlayer, an
            // empty candidate path or any invalid path ends in a caught exception and false.
            var expected = Path.GetFullPath(Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(previousPlayer))!, "NORROVIO.Player.Agent.exe"));
            return Path.GetFullPath(candidateAgent).Equals(expected, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    public static async Task StopPreviousAgentAsync(
        string previousPlayer, CancellationToken cancellationToken = default)
    {
        var coordinatorSession = Process.GetCurrentProcess().SessionId;
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension("NORROVIO.Player.Agent.exe")))
        using (process)
        {
            string image;
            int session;
            try
            {
                // Processes whose module or session cannot be read, such as ones that already
                // exited or are denied to this process, are skipped.
                image = process.MainModule?.FileName ?? "";
                session = process.SessionId;
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException) { continue; }
            if (!IsExpectedPreviousAgent(previousPlayer, image, session, coordinatorSession)) continue;
            try
            {
                // Kill and wait failures become IOException. Cancellation of the wait is not
                // caught and propagates to the caller.
                if (!process.HasExited) process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
            {
                throw new IOException("The previous trusted Agent could not be stopped.", ex);
            }
            if (!process.HasExited)
                throw new IOException("The previous trusted Agent is still running.");
        }
    }
}
