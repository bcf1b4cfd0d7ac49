/*
 * Declares a connect command that takes a transport profile payload, request id and authenticated
 * client and returns a coordinator result.
 */
using RenleBex.TunnelService.Coordination;
using RenleBex.Privileged.Protocol;

namespace RenleBex.TunnelService.Transport;

public interface IServiceOwnedTransportCoordinatorCommands
{
    Task<CoordinatorResult> ConnectAsync(
        Guid requestId,
        ConnectTransportProfilePayload payload,
        AuthenticatedClientContext client,
        CancellationToken token);
}
