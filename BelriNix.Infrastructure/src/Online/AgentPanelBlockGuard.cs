/*
 * Tracks whether the Panel has blocked this installation, based on signed support receipts, and
 * keeps a block on disk. Each receipt is validated, then compared with a watermark holding the
 * newest issue time applied, so older receipts cannot overturn a newer decision. A Blocked receipt
 * is written to the file and sets the flag; an accepted non-blocked receipt deletes the file
 * before clearing it. Changes to the watermark and flag happen under one lock.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace BelriNix.Infrastructure.Online;

/// <summary>Verifies Panel-issued blocked support receipts and enforces the offline Agent fallback.</summary>
public sealed partial class AgentPanelBlockGuard
{
    private readonly Guid _installationId;
    private readonly string _path;
    private readonly string? _publicKey;
    private readonly object _sync = new();
    private DateTimeOffset _watermarkUtc;
    private bool _blocked;

    public AgentPanelBlockGuard(Guid installationId, string? path = null, string? publicKey = null, DateTimeOffset? now = null)
    {
        _installationId = installationId;
        _path = path ?? Path.Combine(SupportProtocol.Root, "agent-blocked-receipt.json");
        _publicKey = publicKey;
        Load(now ?? DateTimeOffset.UtcNow);
    }

    public bool IsBlocked
    {
        get { lock (_sync) return _blocked; }
    }

    /// <summary>Applies a full signed support envelope and reports the blocked state for the player fallback.</summary>
    public bool ApplyReceipt(SupportEnvelope envelope, DateTimeOffset now)
    {
        var parsed = SupportProtocol.ValidateReceipt(envelope, _installationId, now, _publicKey);
        lock (_sync)
        {
            if (parsed.LicenseStatus == SupportLicenseStatus.Blocked)
            {
                // A Blocked receipt issued at the same time as the watermark is still applied; an
                // older one leaves the state unchanged.
                if (parsed.IssuedAtUtc < _watermarkUtc) return _blocked;
                _watermarkUtc = parsed.IssuedAtUtc;
                _blocked = true;
                try
                {
                    DurableFile.WriteAllTextAtomic(_path, JsonSerializer.Serialize(
                        new PersistedBlock(envelope, parsed.IssuedAtUtc), SupportProtocol.Json));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A failed write only logs a warning; the block still holds in memory.
                    Trace.TraceWarning("AGENT_BLOCK_PERSIST_FAILED: {0}", exception.GetType().Name);
                }
                return true;
            }

            if (_blocked)
            {
                // While blocked, clearing needs a strictly newer receipt, so one issued at the
                // block's own time keeps it.
                if (parsed.IssuedAtUtc <= _watermarkUtc) return true;
            }
            else if (parsed.IssuedAtUtc < _watermarkUtc)
            {
                return _blocked;
            }

            try { if (File.Exists(_path)) File.Delete(_path); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Trace.TraceWarning("AGENT_BLOCK_CLEAR_FAILED: {0}", exception.GetType().Name);
                // If the file cannot be deleted, the block is kept, so memory never reports
                // unblocked while a saved block remains.
                return _blocked;
            }

            _watermarkUtc = parsed.IssuedAtUtc;
            _blocked = false;
            return false;
        }
    }

    private sealed record PersistedBlock(SupportEnvelope Receipt, DateTimeOffset WatermarkUtc);
}
