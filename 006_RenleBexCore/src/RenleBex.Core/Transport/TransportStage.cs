/*
 * Declares five connection stages, numbered from endpoint resolution through egress verification.
 */
namespace RenleBex.Core.Transport;

public enum TransportStage
{
    EndpointResolved = 0,
    TransportEstablished = 1,
    PeerAuthenticated = 2,
    DataPathVerified = 3,
    EgressVerified = 4,
}
