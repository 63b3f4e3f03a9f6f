/*
 * Runs an operation only while this installation's support receipt stays Active, renewing the
 * receipt in the background. The first receipt is checked before anything starts. A monitor task
 * then waits one interval at a time and asks the caller for a fresh receipt. It cancels the
 * operation's token if renewal fails, times out, throws or returns a non-Active receipt. The
 * operation must honour the token it is given, and the monitor is stopped and awaited before the
 * method returns.
 */
namespace BelriNix.Infrastructure.Online;

public static class AgentAuthorizationGuard
{
    public static TimeSpan DefaultRenewalInterval { get; } = TimeSpan.FromSeconds(11);
    public static TimeSpan DefaultRenewalTimeout { get; } = TimeSpan.FromSeconds(4);

    public static async Task ExecuteWhileActiveAsync(
        Guid installationId,
        SupportEnvelope initialReceipt,
        Func<CancellationToken, Task<SupportEnvelope>> renewReceipt,
        Func<CancellationToken, Task> operation,
        string? publicKey = null,
        TimeSpan? renewalInterval = null)
    {
        if (SupportProtocol.ValidateReceipt(initialReceipt, installationId, DateTimeOffset.UtcNow, publicKey).LicenseStatus != SupportLicenseStatus.Active)
        {
            throw new OperationCanceledException("Panel authorization blocked.");
        }

        using var operationStop = new CancellationTokenSource();
        using var monitorStop = new CancellationTokenSource();
        var monitor = Task.Run(async () =>
        {
            while (!monitorStop.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(renewalInterval ?? DefaultRenewalInterval, monitorStop.Token);
                    using var renewalDeadline = CancellationTokenSource.CreateLinkedTokenSource(monitorStop.Token);
                    // The deadline is linked to monitorStop, so a renewal slower than four seconds
                    // is cancelled. That cancellation fails the filter on the first catch and
                    // falls to the general catch, which stops the operation.
                    renewalDeadline.CancelAfter(DefaultRenewalTimeout);
                    var renewed = await renewReceipt(renewalDeadline.Token);
                    if (renewed is null || SupportProtocol.ValidateReceipt(
                            renewed, installationId, DateTimeOffset.UtcNow, publicKey).LicenseStatus != SupportLicenseStatus.Active)
                    {
                        operationStop.Cancel();
                        break;
                    }
                }
                catch (OperationCanceledException) when (monitorStop.IsCancellationRequested)
                {
                    break;
                }
                catch
                {
                    operationStop.Cancel();
                    break;
                }
            }
        });
        try
        {
            await operation(operationStop.Token);
            // Throws as cancelled even if the operation returned normally, so the caller never
            // sees success after authorization lapsed during the run.
            operationStop.Token.ThrowIfCancellationRequested();
        }
        finally
        {
            monitorStop.Cancel();
            try { await monitor; }
            catch (OperationCanceledException) { }
        }
    }
}
