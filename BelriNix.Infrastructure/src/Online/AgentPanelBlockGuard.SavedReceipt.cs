using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelriNix.Infrastructure.Online;

public sealed partial class AgentPanelBlockGuard
{
    /// <summary>
    /// Reloads the saved blocking receipt. It counts only when its signature, installation and
    /// blocking status validate again; anything else leaves the guard unblocked.
    /// </summary>
    private void Load(DateTimeOffset now)
    {
        try
        {
            if (!File.Exists(_path)) return;
            var block = JsonSerializer.Deserialize<PersistedBlock>(File.ReadAllText(_path), SupportProtocol.Json) is { Receipt: not null } stored
                ? stored : throw new InvalidDataException("Stored Agent block is empty.");
            var receipt = SupportProtocol.ValidateStoredBlockingReceipt(block.Receipt, _installationId, now, _publicKey);
            lock (_sync)
            {
                _watermarkUtc = receipt.IssuedAtUtc;
                _blocked = true;
            }
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException
            or InvalidDataException or FormatException or CryptographicException or ArgumentException)
        {
            Trace.TraceWarning("AGENT_BLOCK_RELOAD_REJECTED: {0}", exception.GetType().Name);
        }
    }
}
