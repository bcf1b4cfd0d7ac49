/*
 * Hosts the tunnel service as a background worker that runs three stages in order: the startup
 * gate, the coordinator's start reconciliation, and the local pipe server, which runs until the
 * stopping token fires. If either of the first two fails, the worker logs a critical entry and
 * throws StartupBlockedException, so the pipe server does not start. On stop, the coordinator is
 * stopped before the base host stop, and a cleanup failure that was not persisted surfaces as
 * CleanupFailureNotDurableException. The file also defines the gate result, the exception types,
 * and fail-closed gate and pipe server implementations that always block or throw.
 */
using RenleBex.TunnelService.Bootstrap;
using RenleBex.TunnelService.Coordination;
using RenleBex.TunnelService.Security;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace RenleBex.TunnelService.Hosting;

public readonly record struct StartupGateResult(bool IsClean, StartupBlockReason Reason)
{
    public static StartupGateResult Clean() => new(true, StartupBlockReason.None);
    /// <summary>
    /// Blocked rejects None, so a result with IsClean false always carries a real reason code.
    /// </summary>
    public static StartupGateResult Blocked(StartupBlockReason reason) =>
        reason is StartupBlockReason.None ? throw new ArgumentOutOfRangeException(nameof(reason)) : new(false, reason);
}

public sealed class TunnelServiceWorker : BackgroundService
{
    private readonly IServiceStartupGate startupGate;
    private readonly ICoordinatorLifecycle coordinator;
    private readonly ILocalPipeServer pipeServer;
    private readonly ILogger<TunnelServiceWorker> logger;

    public TunnelServiceWorker(IServiceStartupGate startupGate, ICoordinatorLifecycle coordinator,
        ILocalPipeServer pipeServer, ILogger<TunnelServiceWorker> logger)
    {
        this.startupGate = startupGate;
        this.coordinator = coordinator;
        this.pipeServer = pipeServer;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var gateResult = await startupGate.CheckAsync(stoppingToken).ConfigureAwait(false);
        if (!gateResult.IsClean)
        {
            logger.LogCritical("Tunnel service startup gate blocked activation: {ReasonCode}", gateResult.Reason);
            // The exception carries the gate's reason code; the coordinator and pipe server are
            // never touched after a blocked gate.
            throw new StartupBlockedException(gateResult.Reason);
        }

        var startResult = await coordinator.StartAsync(stoppingToken).ConfigureAwait(false);
        if (!startResult.Success)
        {
            logger.LogCritical("Tunnel coordinator startup reconciliation failed: {ErrorCode}", startResult.ErrorCode);
            // A coordinator failure is reported under one fixed block reason, while its own error
            // code appears only in the log entry above.
            throw new StartupBlockedException(StartupBlockReason.CoordinatorReconciliationFailed);
        }

        await pipeServer.RunAsync(stoppingToken).ConfigureAwait(false);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Coordinator stop runs before base.StopAsync, which is what cancels the stopping token,
        // so the pipe server may still be running at this point.
        var stopResult = await coordinator.StopAsync(cancellationToken).ConfigureAwait(false);
        if (!stopResult.Success)
        {
            // Logging is guarded so a throwing logger cannot mask the cleanup failure; the
            // logger's exception is kept as the inner exception.
            Exception? logFailure = null;
            try { logger.LogCritical("Tunnel coordinator stop cleanup failed: {ErrorCode}", stopResult.ErrorCode); }
            catch (Exception logException) { logFailure = logException; }
            // If a failure was not durably recorded, exiting gracefully could make it appear
            // clean, so the stop fails instead.
            if (!stopResult.FailureStatePersisted)
                throw new CleanupFailureNotDurableException(stopResult.ErrorCode ?? "CleanupFailed", logFailure);
        }

        // Reached when the stop succeeded or when its failure state was persisted; in the second
        // case the host stops normally after logging.
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Carries the coordinator's error code, or "CleanupFailed" when the stop result supplied none.
/// </summary>
public sealed class CleanupFailureNotDurableException(string errorCode, Exception? inner = null)
    : InvalidOperationException("Tunnel cleanup did not reach a durable cross-reset failed state: " + errorCode, inner)
{
    public string ErrorCode { get; } = errorCode;
}

/// <summary>
/// Always blocks as unavailable, so a worker wired with this gate never reaches coordinator start
/// or the pipe server.
/// </summary>
public sealed class UnconfiguredInstallerManifestStartupGate : IServiceStartupGate
{
    public ValueTask<StartupGateResult> CheckAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(StartupGateResult.Blocked(StartupBlockReason.InstallerPolicyUnavailable));
    }
}

public sealed class StartupBlockedException(StartupBlockReason reason)
    : InvalidOperationException("The tunnel service startup gate blocked activation: " + reason)
{
    public StartupBlockReason Reason { get; } = reason;
}

/// <summary>Fails closed: the local pipe server never starts without installer policy.</summary>
public sealed class DisabledLocalPipeServer : ILocalPipeServer
{
    public Task RunAsync(CancellationToken cancellationToken) =>
        throw new InvalidOperationException("The local pipe server cannot start before installer policy is configured.");
}
