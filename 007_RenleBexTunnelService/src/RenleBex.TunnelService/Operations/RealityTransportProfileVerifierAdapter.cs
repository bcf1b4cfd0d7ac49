/*
 * Adapts the privileged authorization verifier to the service-owned verifier interface. It
 * rebuilds an authenticated client context from the owner's SID, session, process id and creation
 * time, and passes the payload and token through unchanged.
 */
using RenleBex.Core.Transport;
using RenleBex.Privileged.Protocol;
using RenleBex.TunnelService.Coordination;
using RenleBex.TunnelService.Transport;

namespace RenleBex.TunnelService.Operations;

public sealed class RealityTransportProfileVerifierAdapter : IServiceOwnedTransportProfileVerifier
{
    private RealityPrivilegedAuthorizationVerifier verifier;

    public RealityTransportProfileVerifierAdapter(RealityPrivilegedAuthorizationVerifier verifier) { this.verifier = verifier; }

    public ValueTask<VerifiedRealityTransportProfile> VerifyAsync(ConnectTransportProfilePayload payload, OwnerProcessIdentity owner, CancellationToken token) =>
        verifier.VerifyAsync(payload, new AuthenticatedClientContext(owner.UserSid, owner.SessionId, owner.ProcessId, owner.CreationTimeUtc), token);
}
