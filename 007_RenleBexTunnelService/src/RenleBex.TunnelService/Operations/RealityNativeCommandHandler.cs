/*
 * Exposes the coordinator commands for the native transport. Direct connect requests always fail
 * with Forbidden. Disconnect and status go to the lifecycle, with an owner identity built from the
 * authenticated client.
 */
using System.Security.Principal;
using RenleBex.Privileged.Protocol;
using RenleBex.TunnelService.Coordination;
using RenleBex.TunnelService.Transport;

namespace RenleBex.TunnelService.Operations;

public sealed class RealityNativeCommandHandler : IRealityCoordinatorCommands
{
    private RealityNativeLifecycle lifecycle;

    public RealityNativeCommandHandler(RealityNativeLifecycle lifecycle) { this.lifecycle = lifecycle; }

    /// <summary>
    /// The payload is ignored. Awaiting a completed task only keeps the method async while it
    /// returns a fixed failure.
    /// </summary>
    public async Task<CoordinatorResult> ConnectAsync(Guid requestId, RealityConnectPayload payload, AuthenticatedClientContext client, CancellationToken token)
    {
        await Task.CompletedTask;
        return CoordinatorResult.Failed("Forbidden", "DirectRealityForbidden", true);
    }

    public async Task<CoordinatorResult> DisconnectAsync(AuthenticatedClientContext client, CancellationToken token)
    {
        // On failure, reports the lifecycle's error code, or CleanupNotProven when it gives none.
        TunnelOperationResult result = await lifecycle.CleanupAsync(Owner(client), token).ConfigureAwait(false);
        return result.Success ? CoordinatorResult.Ok("Disconnected")
            : CoordinatorResult.Failed("CleanupFailed", result.ErrorCode ?? "CleanupNotProven", true);
    }

    public Task<CoordinatorResult> StatusAsync(AuthenticatedClientContext client, CancellationToken token) =>
        lifecycle.StatusAsync(Owner(client), token);

    /// <summary>
    /// Copies SID, session, process id and creation time; the lifecycle compares only SID and
    /// session.
    /// </summary>
    private static OwnerProcessIdentity Owner(AuthenticatedClientContext client) =>
        new(client.UserSid, client.SessionId, client.ProcessId, client.CreationTimeUtc);
}
