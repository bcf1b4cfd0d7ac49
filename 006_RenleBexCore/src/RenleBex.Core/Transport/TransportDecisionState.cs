/*
 * Declares the transport decision outcomes: one connected state and several blocked or rejected
 * ones.
 */
namespace RenleBex.Core.Transport;

public enum TransportDecisionState
{
    Connected = 0,
    BlockedNoTransport = 1,
    BlockedSecurity = 2,
    BlockedUnknown = 3,
    BlockedNetwork = 4,
    Rejected = 5,
}
