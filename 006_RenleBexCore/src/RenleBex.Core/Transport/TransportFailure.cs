/*
 * Declares the transport failure categories, spanning DNS, UDP, TCP, TLS, handshake, data path,
 * authentication, profile and keystore errors, with Unknown last.
 */
namespace RenleBex.Core.Transport;

public enum TransportFailure
{
    DnsFailure = 0,
    UdpTimeout = 1,
    TcpTimeout = 2,
    TcpReset = 3,
    TlsTimeout = 4,
    TlsRejected = 5,
    EndpointIpBlocked = 6,
    HandshakeTimeout = 7,
    DataPathStalled = 8,
    Throttled = 9,
    AuthenticationRejected = 10,
    ProfileSignatureInvalid = 11,
    KeystoreError = 12,
    Unknown = 13,
}
