/*
 * Immutable record of one endpoint's connection settings; every field is a string or int, so
 * equality compares each by value.
 */
namespace RenleBex.Core.Transport;

public sealed record RealityTransportProfile(
    string EndpointIpv4,
    int EndpointPort,
    string UserId,
    string PublicKey,
    string ShortId,
    string ServerName,
    string Fingerprint,
    string Flow,
    string Network,
    string Encryption,
    string Security);
