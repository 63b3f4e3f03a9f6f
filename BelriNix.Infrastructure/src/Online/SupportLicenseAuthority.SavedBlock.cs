using System.Security.Cryptography;
using System.Text.Json;

namespace BelriNix.Infrastructure.Online;

public sealed partial class SupportLicenseAuthority
{
    /// <summary>
    /// Reloads the saved blocking receipt after a restart. The envelope is validated again, so an
    /// altered or foreign file is not trusted and leaves no block.
    /// </summary>
    private void LoadPersistedBlock(DateTimeOffset now)
    {
        try
        {
            if (!File.Exists(_statePath)) return;
            var block = JsonSerializer.Deserialize<PersistedBlock>(File.ReadAllText(_statePath), SupportProtocol.Json) is { Receipt: not null } stored
                ? stored : throw new InvalidDataException("Stored blocking receipt is empty.");
            var receipt = SupportProtocol.ValidateStoredBlockingReceipt(block.Receipt, _installationId, now, _publicKey);
            lock (_sync)
            {
                _receiptWatermarkUtc = receipt.IssuedAtUtc;
                _receiptStatus = SupportLicenseStatus.Blocked;
                _policy.ApplyEmergencyPanelBlock(receipt.IssuedAtUtc);
                _blockingReceiptPersisted = true;
            }
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException
            or InvalidDataException or FormatException or CryptographicException or ArgumentException)
        {
            System.Diagnostics.Trace.TraceWarning("BLOCKING_RECEIPT_RELOAD_REJECTED: {0}", exception.GetType().Name);
        }
    }
}
