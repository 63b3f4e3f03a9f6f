namespace BelriNix.Infrastructure.Online;

/// <summary>
/// The installation check: the player and the Agent run only from the installed product folder,
/// Program Files\NORROVIO-AI\NORROVIO PLAYER, under the executable names the programs look for
/// beside each other. A copy anywhere else is refused.
/// </summary>
public static class CanonicalInstallationPolicy
{
    public const string PlayerExecutableName = "NORROVIO.Player.exe";
    public const string AgentExecutableName = "NORROVIO.Player.Agent.exe";

    /// <summary>The installed product folder, or null where the system has no Program Files folder.</summary>
    public static string? InstallationDirectory
    {
        get
        {
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            return string.IsNullOrWhiteSpace(programFiles) || !Path.IsPathFullyQualified(programFiles)
                ? null
                : Path.GetFullPath(Path.Combine(programFiles, "NORROVIO-AI", ProductDataPaths.ProductFolderName));
        }
    }

    public static bool IsCanonicalPlayerPath(string processPath)
        => IsInstalledFile(processPath, PlayerExecutableName);

    /// <summary>Both executables must be the installed ones, side by side.</summary>
    public static bool IsCanonicalAgentDistribution(string agentPath, string playerPath)
        => IsInstalledFile(agentPath, AgentExecutableName) && IsInstalledFile(playerPath, PlayerExecutableName);

    private static bool IsInstalledFile(string path, string executableName)
    {
        if (string.IsNullOrWhiteSpace(path) || InstallationDirectory is not { } directory) return false;
        try
        {
            var expected = Path.Combine(directory, executableName);
            return Path.GetFullPath(path).Equals(expected, StringComparison.OrdinalIgnoreCase) && File.Exists(expected);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
