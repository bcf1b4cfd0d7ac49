using RenleBex.Privileged.Protocol;
using RenleBex.TunnelService.Coordination;

namespace RenleBex.TunnelService.Transport;

/// <summary>
/// Decodes one request, runs it on the coordinator, and answers in the codec's vocabulary: a confirmed
/// connect is <c>Connected</c>, a failure carries the error code the client acts on.
/// </summary>
public sealed class CoordinatorCommandHandler : IServiceCommandHandler
{
    private readonly ICoordinatorCommands coordinator;
    private readonly IServiceOwnedTransportCoordinatorCommands? serviceOwned;
    private readonly IRealityCoordinatorCommands? reality;

    public CoordinatorCommandHandler(
        ICoordinatorCommands coordinator,
        IServiceOwnedTransportCoordinatorCommands? serviceOwned = null,
        IRealityCoordinatorCommands? reality = null)
    {
        this.coordinator = coordinator;
        this.serviceOwned = serviceOwned;
        this.reality = reality;
    }

    public ValueTask<byte[]> HandleAsync(ReadOnlyMemory<byte> request, CancellationToken cancellationToken)
        => HandleCoreAsync(request, null, cancellationToken);

    public ValueTask<byte[]> HandleAsync(ReadOnlyMemory<byte> request, AuthenticatedClientContext client, CancellationToken cancellationToken)
        => HandleCoreAsync(request, client ?? throw new ArgumentNullException(nameof(client)), cancellationToken);

    private async ValueTask<byte[]> HandleCoreAsync(ReadOnlyMemory<byte> bytes, AuthenticatedClientContext? client, CancellationToken token)
    {
        var request = ProtocolCodec.DeserializeRequest(bytes.Span);
        var result = (request.Payload, client) switch
        {
            (ConnectPayload or ConnectTransportProfilePayload or RealityConnectPayload or RealityDisconnectPayload or RealityStatusPayload, null) =>
                CoordinatorResult.Failed("Error", "Unauthorized"),
            (ConnectPayload payload, { } owner) =>
                await coordinator.ConnectAsync(request.RequestId, payload, Owner(owner), token).ConfigureAwait(false),
            (ConnectTransportProfilePayload payload, { } owner) when serviceOwned is not null =>
                await serviceOwned.ConnectAsync(request.RequestId, payload, owner, token).ConfigureAwait(false),
            (DisconnectPayload, _) => await coordinator.DisconnectAsync(token).ConfigureAwait(false),
            (StatusPayload, _) => await coordinator.StatusAsync(token).ConfigureAwait(false),
            (ReconcilePayload, _) => await coordinator.ReconcileAsync(token).ConfigureAwait(false),
            (RealityConnectPayload payload, { } owner) when reality is not null =>
                await reality.ConnectAsync(request.RequestId, payload, owner, token).ConfigureAwait(false),
            (RealityDisconnectPayload, { } owner) when reality is not null =>
                await reality.DisconnectAsync(owner, token).ConfigureAwait(false),
            (RealityStatusPayload, { } owner) when reality is not null =>
                await reality.StatusAsync(owner, token).ConfigureAwait(false),
            _ => CoordinatorResult.Failed("NotReady", "RealityUnavailable"),
        };
        return ProtocolCodec.SerializeResponse(Map(request, result));
    }

    private static OwnerProcessIdentity Owner(AuthenticatedClientContext client) =>
        new(client.UserSid, client.SessionId, client.ProcessId, client.CreationTimeUtc);

    /// <summary>Maps a coordinator result onto a status/error pair the codec accepts for the operation.</summary>
    public static PrivilegedResponse Map(PrivilegedRequest request, CoordinatorResult result)
    {
        if (result.Success && SuccessStatus(request.Operation, result.Status) is { } status)
            return Respond(request, status, PrivilegedErrorCode.None);
        if (result.Status == "CleanupFailed" || result.ErrorCode is "CleanupFailed" or "CleanupNotProven")
            return Respond(request, PrivilegedStatus.CleanupFailed, PrivilegedErrorCode.CleanupFailed);
        var connecting = request.Operation is PrivilegedOperation.Connect or PrivilegedOperation.ConnectTransportProfile or PrivilegedOperation.ConnectReality;
        return result.ErrorCode switch
        {
            "NotStarted" => Respond(request, PrivilegedStatus.NotReady, PrivilegedErrorCode.NotReady),
            "RealityUnavailable" or "TransportProfileUnavailable" => Respond(request, PrivilegedStatus.NotReady, PrivilegedErrorCode.RealityUnavailable),
            "CleanupRequired" or "QueueFull" or "IntakeStopped" or "Busy" => Error(request, PrivilegedErrorCode.Busy),
            "RequestIdConflict" or "InvalidRequestId" or "InvalidRequest" => Error(request, PrivilegedErrorCode.InvalidRequest),
            "HandshakeFailed" => Error(request, PrivilegedErrorCode.HandshakeFailed),
            "Unauthorized" or "DirectRealityForbidden" or "ProfileUnauthorized" or "ProfileRollback" => Error(request, PrivilegedErrorCode.Unauthorized),
            "Canceled" or "CoordinatorFailure" => Error(request, PrivilegedErrorCode.InternalFailure),
            _ => Error(request, connecting ? PrivilegedErrorCode.InstallFailed : PrivilegedErrorCode.InternalFailure),
        };
    }

    private static PrivilegedStatus? SuccessStatus(PrivilegedOperation operation, string status)
    {
        if (operation is PrivilegedOperation.Connect or PrivilegedOperation.ConnectTransportProfile or PrivilegedOperation.ConnectReality &&
            status is "Running" or "Connected")
        {
            return PrivilegedStatus.Connected;
        }

        return Enum.TryParse<PrivilegedStatus>(status, ignoreCase: false, out var parsed) && parsed is PrivilegedStatus.Clean or
            PrivilegedStatus.Disconnected or PrivilegedStatus.Installing or PrivilegedStatus.Connecting or PrivilegedStatus.Running or
            PrivilegedStatus.Connected or PrivilegedStatus.Cleaning or PrivilegedStatus.Disconnecting
            ? parsed
            : null;
    }

    private static PrivilegedResponse Error(PrivilegedRequest request, PrivilegedErrorCode code) =>
        Respond(request, PrivilegedStatus.Error, code);

    private static PrivilegedResponse Respond(PrivilegedRequest request, PrivilegedStatus status, PrivilegedErrorCode code) =>
        new(request.Version, request.RequestId, request.Operation, code == PrivilegedErrorCode.None, status, code);
}
