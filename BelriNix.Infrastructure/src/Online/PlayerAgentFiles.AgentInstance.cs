/*
 * Loads the agent instance record from AgentInstancePath as JSON with the shared SupportProtocol
 * options, turning every expected read, access or parse failure into null.
 */
using System.Text.Json;

namespace BelriNix.Infrastructure.Online;

public static partial class PlayerAgentFiles
{
    /// <summary>
    /// Reads the record that TryWriteAgentInstance writes; a missing, unreadable or malformed file
    /// gives null.
    /// </summary>
    public static AgentInstance? ReadAgentInstance()
    {
        try
        {
            // Files over 64 * 1024 = 65,536 bytes are refused by size before any text is read.
            if (!File.Exists(AgentInstancePath) || new FileInfo(AgentInstancePath).Length > 64 * 1024) return null;
            var state = JsonSerializer.Deserialize<AgentInstance>(File.ReadAllText(AgentInstancePath), SupportProtocol.Json);
            // A deserialized record counts only with a positive process id and a non-blank
            // executable path.
            return state is null || state.ProcessId <= 0 || string.IsNullOrWhiteSpace(state.ExecutablePath) ? null : state;
        }
        catch (Exception exception) when (
            exception is IOException
            || exception is UnauthorizedAccessException
            || exception is JsonException)
        {
            return null;
        }
    }
}
