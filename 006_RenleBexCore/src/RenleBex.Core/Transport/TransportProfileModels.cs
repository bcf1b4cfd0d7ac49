/*
 * Immutable records for a transport profile body and for the signed envelope that wraps it with a
 * key id, an algorithm, a base64 signature and a stored digest.
 */
using System.Collections.Immutable;

namespace RenleBex.Core.Transport;

/// <summary>
/// Generated equality compares ImmutableArray members by their underlying array, not by their
/// contents.
/// </summary>
public sealed record TransportProfileBody(
    int SchemaVersion,
    string ProfileId,
    long Revision,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    long OwnerUserId,
    long DeviceId,
    string DevicePublicKey,
    string Platform,
    string ServerId,
    string FallbackMode,
    ImmutableArray<string> EndpointIpv4Allowlist,
    AwgTransportProfile Awg,
    RealityTransportProfile? Reality);

public sealed record SignedTransportProfileEnvelope(
    int EnvelopeVersion,
    string KeyId,
    string Algorithm,
    TransportProfileBody Profile,
    string SignatureBase64,
    string EnvelopeSha256);
