/*
 * Defines the results and interfaces through which the tunnel service's coordinator takes pipe
 * commands, drives privileged tunnel install, observation and cleanup, and tracks its runtime
 * phase. Coordinator results carry a status string and an optional error code for the reply.
 * Tunnel operation results can report a failure and still return the artifacts they installed,
 * which ObserveAsync and ReconcileToCleanAsync accept.
 */
using System.Text.Json.Serialization;
using RenleBex.Privileged.Protocol;

namespace RenleBex.TunnelService.Coordination;

/// <summary>Outcome of one coordinator command: the phase-like status and, on failure, its error code.</summary>
public sealed record CoordinatorResult(bool Success, string Status, string? ErrorCode, bool FailureStatePersisted)
{
    public static CoordinatorResult Ok(string status) => new(true, status, null, false);

    public static CoordinatorResult Failed(string status, string errorCode, bool failureStatePersisted = false) =>
        new(false, status, errorCode, failureStatePersisted);
}

/// <summary>Outcome of one privileged tunnel operation; a failure may still carry what it installed.</summary>
public sealed record TunnelOperationResult(
    bool Success,
    string? ErrorCode,
    TunnelObservation? Observation,
    TunnelArtifacts? Artifacts)
{
    /// <summary>
    /// Failure never carries an observation; artifacts stay null unless the caller passes what was
    /// installed.
    /// </summary>
    public static TunnelOperationResult Failed(string errorCode, TunnelArtifacts? artifacts = null) =>
        new(false, errorCode, null, artifacts);

    /// <summary>
    /// Success with artifacts but no observation yet.
    /// </summary>
    public static TunnelOperationResult Installed(TunnelArtifacts artifacts) => new(true, null, null, artifacts);

    /// <summary>
    /// Success with a clean observation stamped at the given time and no artifacts left.
    /// </summary>
    public static TunnelOperationResult Clean(DateTimeOffset now) => new(true, null, TunnelObservation.Clean(now), null);
}

/// <summary>Persisted by name: the order is not part of the state file.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<RuntimePhase>))]
public enum RuntimePhase
{
    /// <summary>
    /// Stored by name, so renaming a member stops earlier state files from reading back.
    /// </summary>
    Clean,
    Installing,
    Running,
    Cleaning,
    CleanupFailed
}

[JsonConverter(typeof(JsonStringEnumConverter<TunnelTransportOwner>))]
public enum TunnelTransportOwner
{
    /// <summary>
    /// Also stored by name through JsonStringEnumConverter, so these names are part of persisted
    /// data.
    /// </summary>
    AmneziaWg,
    VlessReality
}

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}

public interface IPrivilegedTunnelOperations
{
    Task<TunnelOperationResult> InstallAndConfirmAsync(Guid operationId, ConnectPayload payload, CancellationToken token);
    Task<TunnelObservation> ObserveAsync(TunnelArtifacts? artifacts, CancellationToken token);
    Task<TunnelOperationResult> ReconcileToCleanAsync(TunnelArtifacts? artifacts, CancellationToken token);
}

public interface IServiceOwnedTunnelOperations : IPrivilegedTunnelOperations
{
    Task<TunnelOperationResult> InstallProfileAndConfirmAsync(
        Guid operationId,
        ConnectTransportProfilePayload payload,
        OwnerProcessIdentity owner,
        CancellationToken token);
}

public interface ICoordinatorCommands
{
    Task<CoordinatorResult> ConnectAsync(Guid requestId, ConnectPayload payload, OwnerProcessIdentity owner, CancellationToken cancellationToken);
    Task<CoordinatorResult> ConnectTransportProfileAsync(Guid requestId, ConnectTransportProfilePayload payload, OwnerProcessIdentity owner, CancellationToken cancellationToken);
    Task<CoordinatorResult> DisconnectAsync(CancellationToken cancellationToken);
    Task<CoordinatorResult> ReconcileAsync(CancellationToken cancellationToken);
    Task<CoordinatorResult> StatusAsync(CancellationToken cancellationToken);
}

public interface ICoordinatorLifecycle
{
    Task<CoordinatorResult> StartAsync(CancellationToken cancellationToken);
    Task<CoordinatorResult> StopAsync(CancellationToken hostStopBudget);
}

public interface IOwnerProcessMonitor
{
    IDisposable Watch(OwnerProcessIdentity owner, Action onExit);
}
