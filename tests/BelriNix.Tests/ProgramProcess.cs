using System.Diagnostics;

namespace BelriNix.Tests;

/// <summary>
/// Starts a built program (copied beside the tests through its project reference) as a child process,
/// with the per-user data root moved into home/data and home as its working directory, and returns its
/// exit code. .NET resolves the data root only when the folder exists, so it is created first.
/// </summary>
internal static class ProgramProcess
{
    public static int Run(string dllName, string home, params string[] args)
    {
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            UseShellExecute = false,
            WorkingDirectory = home
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dllName));
        foreach (var argument in args) info.ArgumentList.Add(argument);
        info.Environment["HOME"] = home;
        info.Environment["XDG_DATA_HOME"] = Directory.CreateDirectory(Path.Combine(home, "data")).FullName;
        using var process = Process.Start(info)!;
        if (!process.WaitForExit(60_000))
        {
            process.Kill(entireProcessTree: true);
            throw new TimeoutException(dllName);
        }
        return process.ExitCode;
    }
}
