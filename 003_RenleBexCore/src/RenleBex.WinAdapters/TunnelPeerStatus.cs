/*
 * Peer snapshot: last handshake time in Unix seconds, plus received and sent byte counts.
 */
namespace RenleBex.WinAdapters;

public sealed record TunnelPeerStatus(long LastHandshakeUnixSeconds, long RxBytes, long TxBytes);
