/*
 * Defines the payload records for privileged requests, each marked as IPrivilegedPayload, and the
 * PrivilegedRequest that pairs a version, a request id and an operation with one payload.
 */
using System;
using System.Collections.Immutable;
namespace RenleBex.Privileged.Protocol;
/// <summary>
/// Record equality compares the ImmutableArray fields by their underlying array, so payloads whose
/// Dns or AllowedIps lists are equal but built separately are not equal.
/// </summary>
public sealed record ConnectPayload(
    string PrivateKeyBase64, string ServerPublicKeyBase64, string AssignedIpv4,
    ImmutableArray<string> Dns, string EndpointHost, int EndpointPort,
    ImmutableArray<string> AllowedIps,
    int Jc, int Jmin, int Jmax,
    int S1, int S2, int S3, int S4,
    string H1, string H2, string H3, string H4) : IPrivilegedPayload;

/// <summary>
/// This record has no members, so any two instances compare equal.
/// </summary>
public sealed record DisconnectPayload : IPrivilegedPayload;

public sealed record StatusPayload : IPrivilegedPayload;

public sealed record ReconcilePayload : IPrivilegedPayload;

/// <summary>
/// The envelope is kept as a raw JSON string, and this record neither parses nor verifies it.
/// </summary>
public sealed record RealityConnectPayload(string SignedEnvelopeJson) : IPrivilegedPayload;

public sealed record RealityDisconnectPayload : IPrivilegedPayload;

public sealed record RealityStatusPayload : IPrivilegedPayload;

public sealed record ConnectTransportProfilePayload(string PrivateKeyBase64, string SignedEnvelopeJson) : IPrivilegedPayload;

public sealed record PrivilegedRequest(int Version, Guid RequestId, PrivilegedOperation Operation, IPrivilegedPayload Payload);
