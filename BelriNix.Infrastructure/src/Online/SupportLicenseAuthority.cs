using System.IO;
using System.Text.Json;
using BelriNix.Application.Models;
using BelriNix.Application.Services;

namespace BelriNix.Infrastructure.Online;

/// <summary>Normalized authority facts derived from one accepted support input.</summary>
public sealed record SupportAuthorityTransition(
    SupportLicenseStatus LicenseStatus,
    bool ReceiptAccepted,
    bool EmergencyBlockApplied,
    bool CommercialAuthorized);

/// <summary>
/// Sole runtime authority for support receipts and validated licence leases.
///
/// - Applies licence status, expiry, emergency blocks and the panel lock from a
///   single immutable snapshot.
/// - Keeps updates and status checks behind one lock so callers cannot observe a
///   half-applied transition.
/// - Accepts only receipts newer than the receipt watermark; a blocking receipt
///   older than the lease watermark is rejected.
/// - Persists the last blocking receipt so a service restart cannot silently
///   unlock the panel while the support state is still blocked.
/// - Authorises commercial use only while the receipt status is active and a
///   signed lease is still inside its validity and offline grace window.
/// </summary>
public sealed partial class SupportLicenseAuthority
{
    /// <summary>
    /// Wall-clock readings up to five minutes behind the latest observed time are treated as
    /// jitter; anything further back counts as a rollback and blocks.
    /// </summary>
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Stores the whole signed envelope along with its watermark, so that on restart the block can
    /// be checked again instead of simply being trusted.
    /// </summary>
    private sealed record PersistedBlock(SupportEnvelope Receipt, DateTimeOffset WatermarkUtc);

    private readonly Guid _installationId;
    private readonly RemoteLicensePolicyService _policy;
    private readonly string _statePath;
    private readonly string? _publicKey;
    private readonly TimeProvider _timeProvider;
    private readonly object _sync = new();
    /// <summary>
    /// The authority starts Blocked, so nothing is authorised until a receipt raises the status and
    /// a lease is accepted.
    /// </summary>
    private SupportLicenseStatus _receiptStatus = SupportLicenseStatus.Blocked;
    private bool _leaseAuthorized;
    private DateTimeOffset? _leaseDeadlineUtc;
    private DateTimeOffset _receiptWatermarkUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _leaseWatermarkUtc = DateTimeOffset.MinValue;
    private bool _lastLeaseDecisionBlocked;
    private bool _blockingReceiptPersisted;
    private DateTimeOffset _lastObservedUtc;
    private long _leaseAcceptedTimestamp;
    private TimeSpan _leaseLifetime;
    private bool _hasMonotonicLeaseDeadline;

    public SupportLicenseAuthority(
        Guid installationId,
        RemoteLicensePolicyService policy,
        string? statePath = null,
        string? publicKey = null,
        DateTimeOffset? now = null,
        TimeProvider? timeProvider = null)
    {
        _installationId = installationId;
        _policy = policy;
        _statePath = statePath ?? Path.Combine(SupportProtocol.Root, "blocked-license-receipt.json");
        _publicKey = publicKey;
        // A fixed `now` with no provider freezes the wall clock. Monotonic timestamps still come
        // from the base provider, so lease expiry keeps working.
        _timeProvider = timeProvider ?? (now is { } fixedNow
            ? new FixedTimeProvider(fixedNow)
            : TimeProvider.System);
        var observedUtc = now ?? _timeProvider.GetUtcNow();
        _lastObservedUtc = observedUtc;

        // This call resets the panel block with the minimum timestamp before any persisted block
        // is reloaded. Any block that applies after a restart therefore comes from the persisted
        // receipt.
        _policy.ApplyEmergencyPanelBlock(DateTimeOffset.MinValue);
        LoadPersistedBlock(observedUtc);
    }

    public SupportLicenseStatus CurrentReceiptStatus
    {
        get
        {
            lock (_sync)
            {
                return _receiptStatus;
            }
        }
    }

    public bool IsCommercialAuthorized
    {
        get
        {
            lock (_sync)
            {
                // Observing the clock first means a rollback detected during this read withdraws
                // authority before the answer is computed.
                ObserveNow(_timeProvider.GetUtcNow());
                return IsCommercialAuthorizedCore();
            }
        }
    }

    /// <summary>
    /// True while the signed licence lease is still valid or inside its offline
    /// grace window. Unlike <see cref="IsCommercialAuthorized"/>, the receipt
    /// status is not taken into account.
    /// </summary>
    public bool IsLeaseAuthorized
    {
        get
        {
            lock (_sync)
            {
                ObserveNow(_timeProvider.GetUtcNow());
                return IsLeaseAuthorizedCore();
            }
        }
    }

    public DateTimeOffset? LeaseDeadlineUtc
    {
        get
        {
            lock (_sync)
            {
                return _leaseDeadlineUtc;
            }
        }
    }

    public bool CanExecuteCommand(string commandKind)
    {
        lock (_sync)
        {
            ObserveNow(_timeProvider.GetUtcNow());
            // The second argument is true when commercial use is not authorised, and the protocol
            // decides which command kinds are still allowed in that case.
            return SupportProtocol.CanExecuteCommand(
                _receiptStatus, !IsCommercialAuthorizedCore(), commandKind);
        }
    }

    public SupportAuthorityTransition ApplyReceipt(SupportEnvelope envelope, DateTimeOffset now)
    {
        lock (_sync)
        {
            now = ObserveNow(now);
            var receipt = SupportProtocol.ValidateReceipt(
                envelope, _installationId, now, _publicKey);
            // A receipt that is older than the watermark is ignored. One with an equal timestamp
            // is ignored if it repeats the current status, or if the current status is Blocked, so
            // an Active receipt carrying the same timestamp cannot lift a block.
            if (receipt.IssuedAtUtc < _receiptWatermarkUtc
                || (receipt.IssuedAtUtc == _receiptWatermarkUtc
                    && (_receiptStatus == SupportLicenseStatus.Blocked
                        || receipt.LicenseStatus == _receiptStatus)))
            {
                // Repair an earlier failed write in the only valid time window:
                // same timestamp, same Blocked decision, persistence previously
                // failed. Anything older or non-blocking remains inert.
                if (receipt.LicenseStatus == SupportLicenseStatus.Blocked
                    && receipt.IssuedAtUtc == _receiptWatermarkUtc
                    && !_blockingReceiptPersisted)
                    _blockingReceiptPersisted = PersistBlockingReceipt(
                        envelope, receipt.IssuedAtUtc);
                return new SupportAuthorityTransition(
                    _receiptStatus, ReceiptAccepted: false,
                    EmergencyBlockApplied: false,
                    CommercialAuthorized: IsCommercialAuthorizedCore());
            }

            // If a receipt and a lease carry the same timestamp, the receipt still applies,
            // because only a strictly older receipt loses to the lease.
            if (receipt.LicenseStatus == SupportLicenseStatus.Blocked
                && receipt.IssuedAtUtc < _leaseWatermarkUtc)
            {
                // A newer signed lease already outranks this blocking receipt.
                return new SupportAuthorityTransition(
                    _receiptStatus,
                    ReceiptAccepted: false,
                    EmergencyBlockApplied: false,
                    CommercialAuthorized: IsCommercialAuthorizedCore());
            }

            // Both watermarks only ever move forward. The check above guarantees this receipt is
            // strictly newer, or equal but with a different status while not Blocked.
            _receiptWatermarkUtc = receipt.IssuedAtUtc;
            _receiptStatus = receipt.LicenseStatus;
            if (receipt.LicenseStatus != SupportLicenseStatus.Blocked)
            {
                // A newer non-blocking receipt leaves the current lease in place.
                return new SupportAuthorityTransition(
                    _receiptStatus,
                    ReceiptAccepted: true,
                    EmergencyBlockApplied: false,
                    CommercialAuthorized: IsCommercialAuthorizedCore());
            }

            // Lease state is cleared before the block is applied. A later lease must therefore
            // pass TryClearEmergencyPanelBlock again before it counts.
            _leaseAuthorized = false;
            _leaseDeadlineUtc = null;
            _hasMonotonicLeaseDeadline = false;
            var blocked = _policy.ApplyEmergencyPanelBlock(receipt.IssuedAtUtc);
            // If this write fails, the flag stays false. When the same receipt arrives again it
            // takes the repair branch above and the write is retried.
            _blockingReceiptPersisted = PersistBlockingReceipt(envelope, receipt.IssuedAtUtc);
            return new SupportAuthorityTransition(
                _receiptStatus,
                ReceiptAccepted: true,
                EmergencyBlockApplied: blocked,
                CommercialAuthorized: false);
        }
    }

    public SupportAuthorityTransition ApplyValidatedLease(LicenseState state, DateTimeOffset now)
    {
        lock (_sync)
        {
            now = ObserveNow(now);
            var signedAt = state.SignedIssuedAtUtc;
            // A verification must be within five minutes of `now`, in either direction, to count.
            // Older verifications, or ones that would be in the future, are treated as unsigned.
            var acceptsSignedMessage = state.IsSignatureVerified
                && state.SignatureVerifiedAtUtc is { } verifiedAt
                && (now - verifiedAt).Duration() <= TimeSpan.FromMinutes(5)
                && signedAt.HasValue
                && !string.IsNullOrWhiteSpace(state.SignedLicenseToken);
            // A strictly older signed lease is rejected before its status is examined, whether
            // that status is active or blocking.
            if (acceptsSignedMessage && signedAt!.Value < _leaseWatermarkUtc)
            {
                return new SupportAuthorityTransition(
                    _receiptStatus,
                    ReceiptAccepted: false,
                    EmergencyBlockApplied: false,
                    CommercialAuthorized: IsCommercialAuthorizedCore());
            }

            // A repeated signed active lease that was already accepted is satisfied;
            // applying it again would only rewrite the same state.
            if (acceptsSignedMessage
                && state.Status == LicenseStatus.Active
                && signedAt!.Value == _leaseWatermarkUtc
                && !_lastLeaseDecisionBlocked)
            {
                return new SupportAuthorityTransition(
                    _receiptStatus,
                    ReceiptAccepted: false,
                    EmergencyBlockApplied: false,
                    CommercialAuthorized: IsCommercialAuthorizedCore());
            }

            // Any non-active status removes lease authority, even when it is unsigned. Only the
            // signed branch below engages the block and advances the watermark.
            if (state.Status != LicenseStatus.Active)
            {
                _leaseAuthorized = false;
                _leaseDeadlineUtc = null;
                _hasMonotonicLeaseDeadline = false;
                var blocked = false;
                // Only a freshly verified signed status may engage the emergency block.
                if (acceptsSignedMessage && state.Status is
                    LicenseStatus.Blocked or
                    LicenseStatus.Suspended or
                    LicenseStatus.Revoked)
                {
                    // A repeated signed blocked reading must not spend storage writes
                    // every poll; a strictly newer status still enters the transition.
                    if (signedAt!.Value > _leaseWatermarkUtc || !_lastLeaseDecisionBlocked)
                    {
                        blocked = _policy.ApplyEmergencyPanelBlock(signedAt.Value);
                        _leaseWatermarkUtc = signedAt.Value;
                        _lastLeaseDecisionBlocked = true;
                    }
                }
                return new SupportAuthorityTransition(
                    _receiptStatus,
                    ReceiptAccepted: true,
                    EmergencyBlockApplied: blocked,
                    CommercialAuthorized: false);
            }

            // An unverified or failed lease cannot grant authority.
            if (!acceptsSignedMessage || !string.IsNullOrWhiteSpace(state.FailureReason))
            {
                return new SupportAuthorityTransition(
                    _receiptStatus,
                    ReceiptAccepted: false,
                    EmergencyBlockApplied: false,
                    CommercialAuthorized: IsCommercialAuthorizedCore());
            }

            // An engaged emergency block must be cleared by the policy before the
            // lease counts.
            if (_policy.IsEmergencyPanelBlocked
                && !_policy.TryClearEmergencyPanelBlock(state, now))
            {
                _leaseAuthorized = false;
                _leaseDeadlineUtc = null;
                _hasMonotonicLeaseDeadline = false;
                return new SupportAuthorityTransition(
                    _receiptStatus,
                    ReceiptAccepted: false,
                    EmergencyBlockApplied: false,
                    CommercialAuthorized: false);
            }

            // The offline grace deadline takes precedence over ValidUntilUtc when it is present.
            var deadline = state.OfflineGraceUntilUtc ?? state.ValidUntilUtc;
            if (deadline is null || deadline <= now)
            {
                _leaseAuthorized = false;
                _leaseDeadlineUtc = null;
                _hasMonotonicLeaseDeadline = false;
                return new SupportAuthorityTransition(
                    _receiptStatus,
                    ReceiptAccepted: false,
                    EmergencyBlockApplied: false,
                    CommercialAuthorized: false);
            }

            // The lifetime is whichever is shorter: deadline minus signing time, or deadline minus
            // now. For example, if a lease was signed at 10:00 with a deadline of 12:00, and now
            // is 11:30, it gets 30 minutes. If the clock were rolled back to 09:00, it would still
            // get only 2 hours.
            var signedLifetime = deadline.Value - signedAt!.Value;
            var remainingLifetime = deadline.Value - now;
            var acceptedLifetime = signedLifetime < remainingLifetime
                ? signedLifetime
                : remainingLifetime;
            if (acceptedLifetime <= TimeSpan.Zero)
            {
                _leaseAuthorized = false;
                _leaseDeadlineUtc = null;
                _hasMonotonicLeaseDeadline = false;
                return new SupportAuthorityTransition(
                    _receiptStatus,
                    ReceiptAccepted: false,
                    EmergencyBlockApplied: false,
                    CommercialAuthorized: false);
            }

            _leaseAuthorized = true;
            _leaseDeadlineUtc = deadline;
            // Expiry is measured from this monotonic timestamp, so later wall-clock changes cannot
            // extend the lease.
            _leaseAcceptedTimestamp = _timeProvider.GetTimestamp();
            _leaseLifetime = acceptedLifetime;
            _hasMonotonicLeaseDeadline = true;
            _leaseWatermarkUtc = signedAt.Value;
            _lastLeaseDecisionBlocked = false;
            // Pins the observed time to this acceptance. A rollback tolerance is then measured
            // from `now`, even if a later reading had been taken earlier.
            _lastObservedUtc = now;
            // The persisted block is removed only after a lease has been fully accepted. A failed
            // delete is reloaded on restart, where the watermark check decides whether it applies.
            TryDeletePersistedBlock();
            _blockingReceiptPersisted = false;
            return new SupportAuthorityTransition(
                _receiptStatus,
                ReceiptAccepted: true,
                EmergencyBlockApplied: false,
                CommercialAuthorized: IsCommercialAuthorizedCore());
        }
    }

    private bool IsCommercialAuthorizedCore()
    {
        return _receiptStatus == SupportLicenseStatus.Active && IsLeaseAuthorizedCore();
    }

    private bool IsLeaseAuthorizedCore()
    {
        if (!_leaseAuthorized
            || !_hasMonotonicLeaseDeadline
            || _policy.IsEmergencyPanelBlocked)
            return false;

        var elapsed = _timeProvider.GetElapsedTime(_leaseAcceptedTimestamp, _timeProvider.GetTimestamp());
        // A negative elapsed value is treated as expiry rather than as extra time.
        if (elapsed >= TimeSpan.Zero && elapsed < _leaseLifetime)
            return true;

        // Wall clock is intentionally ignored here: the monotonic timestamp cannot
        // be moved by clock changes. An expired lease applies the local clock block.
        _leaseAuthorized = false;
        _hasMonotonicLeaseDeadline = false;
        // Once the lease expires, authority is dropped for good. Only a new accepted lease
        // restores it.
        _policy.ApplyLocalClockBlock();
        return false;
    }

    private DateTimeOffset ObserveNow(DateTimeOffset now)
    {
        // A rollback leaves _lastObservedUtc unchanged, so every reading stays blocked until the
        // clock returns to within tolerance.
        if (now < _lastObservedUtc - ClockRollbackTolerance)
        {
            // A clock rolled back beyond the tolerance blocks instead of granting
            // offline service during the rollback window.
            _leaseAuthorized = false;
            _leaseDeadlineUtc = null;
            _hasMonotonicLeaseDeadline = false;
            _policy.ApplyLocalClockBlock();
            return now;
        }

        if (now > _lastObservedUtc)
            _lastObservedUtc = now;
        return now;
    }

    private bool PersistBlockingReceipt(SupportEnvelope envelope, DateTimeOffset watermarkUtc)
    {
        try
        {
            var block = new PersistedBlock(envelope, watermarkUtc);
            // The atomic write means a crash cannot leave a half-written block file for
            // LoadPersistedBlock to read.
            DurableFile.WriteAllTextAtomic(
                _statePath, JsonSerializer.Serialize(block, SupportProtocol.Json));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The in-memory block still applies; a repeated receipt retries the write.
            System.Diagnostics.Trace.TraceWarning(
                "BLOCKING_RECEIPT_PERSIST_FAILED: {0}", ex.GetType().Name);
            return false;
        }
    }

    private void TryDeletePersistedBlock()
    {
        try
        {
            if (File.Exists(_statePath))
                File.Delete(_statePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.TraceWarning(
                "BLOCKING_RECEIPT_CLEAR_FAILED: {0}", ex.GetType().Name);
            // The lease watermark still prevents an older blocking receipt from
            // overriding the newer lease on this process.
        }
    }

    /// <summary>
    /// Only the wall clock is frozen. GetTimestamp is inherited from the base class, so monotonic
    /// lease timing is unaffected.
    /// </summary>
    private sealed class FixedTimeProvider : TimeProvider
    {
        private DateTimeOffset _now;

        public FixedTimeProvider(DateTimeOffset now)
        {
            _now = now;
        }

        public override DateTimeOffset GetUtcNow()
        {
            return _now;
        }
    }
}
