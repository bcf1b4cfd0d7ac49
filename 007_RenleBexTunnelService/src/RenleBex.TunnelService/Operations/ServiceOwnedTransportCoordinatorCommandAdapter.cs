/*
 * Adapts the pipe server's signed transport-profile connect to the coordinator. It builds an
 * OwnerProcessIdentity from the authenticated client's user SID, session id, process id and
 * creation time. The request id, payload and token are forwarded unchanged.
 */
using RenleBex.Privileged.Protocol;
using RenleBex.TunnelService.Coordination;
using RenleBex.TunnelService.Transport;

namespace RenleBex.TunnelService.Operations;

/// <summary>Hands a pipe client's signed transport-profile connect to the coordinator under the client's identity.</summary>
public sealed class ServiceOwnedTransportCoordinatorCommandAdapter : IServiceOwnedTransportCoordinatorCommands
{
    private readonly ICoordinatorCommands coordinator;

    public ServiceOwnedTransportCoordinatorCommandAdapter(ICoordinatorCommands coordinator) { this.coordinator = coordinator; }

    public Task<CoordinatorResult> ConnectAsync(Guid requestId, ConnectTransportProfilePayload payload, AuthenticatedClientContext client, CancellationToken token) =>
        coordinator.ConnectTransportProfileAsync(
            requestId, payload, new OwnerProcessIdentity(client.UserSid, client.SessionId, client.ProcessId, client.CreationTimeUtc), token);
}
