using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenleBex.TunnelService.Coordination;

/// <summary>
/// Concrete view of the installed tunnel state.
/// </summary>
/// <remarks>
/// <see cref="TransportOwner"/> defaults to the AmneziaWG path.
/// </remarks>
public sealed record TunnelArtifacts(
    string ServiceName,
    string AdapterName,
    ulong? AdapterLuid,
    TunnelTransportOwner TransportOwner = TunnelTransportOwner.AmneziaWg);

/// <summary>
/// What the service observed about the machine.
/// </summary>
public sealed record TunnelObservation(
    bool ServicePresent,
    bool AdapterPresent,
    bool RoutePresent,
    bool HandshakeConfirmed,
    DateTimeOffset ObservedAtUtc)
{
    /// <summary>
    /// The handshake flag is ignored here: a machine with no service, adapter or route counts as
    /// clean even if a handshake was last seen.
    /// </summary>
    public bool IsClean => !ServicePresent && !AdapterPresent && !RoutePresent;

    /// <summary>
    /// RUNNING is only allowed when service + adapter + route + handshake are all true.
    /// </summary>
    public bool IsConfirmedRunning =>
        ServicePresent && AdapterPresent && RoutePresent && HandshakeConfirmed;

    /// <summary>
    /// All four flags are false, so IsClean is true and IsConfirmedRunning is false.
    /// </summary>
    public static TunnelObservation Clean(DateTimeOffset now) =>
        new(false, false, false, false, now);
}

/// <summary>
/// The durable record: WHICH transaction owns the machine, at what
/// phase, what is installed, and the persisted retry budget.
/// </summary>
public sealed record RuntimeState(
    int Version,
    RuntimePhase Phase,
    // Current operation's caller handle.
    Guid? OperationId,
    // Current transaction generation.
    long Generation,
    OwnerProcessIdentity? Owner,
    TunnelArtifacts? Artifacts,
    TunnelObservation? Observation,
    int RetryCount,
    string? FailureCode,
    DateTimeOffset UpdatedAtUtc)
{
    /// <summary>
    /// Both factories stamp this version onto every state they build.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Keeps the caller's generation, unlike FailClosed, which resets it to 0. Retry budget and
    /// failure code are cleared, and a fully clean observation is recorded with the same timestamp
    /// as the state.
    /// </summary>
    public static RuntimeState Clean(long generation, DateTimeOffset now) =>
        new(
            Version: CurrentVersion,
            Phase: RuntimePhase.Clean,
            OperationId: null,
            Generation: generation,
            Owner: null,
            Artifacts: null,
            Observation: TunnelObservation.Clean(now),
            RetryCount: 0,
            FailureCode: null,
            UpdatedAtUtc: now);

    /// <summary>
    /// State to persist when the state file cannot be trusted.
    /// </summary>
    public static RuntimeState FailClosed(string code, DateTimeOffset now) =>
        new(
            Version: CurrentVersion,
            Phase: RuntimePhase.CleanupFailed,
            OperationId: null,
            Generation: 0,
            Owner: null,
            Artifacts: null,
            Observation: null,
            RetryCount: 0,
            FailureCode: code,
            UpdatedAtUtc: now);
}

/// <summary>
/// Clock backed by the system's UTC time.
/// </summary>
public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
