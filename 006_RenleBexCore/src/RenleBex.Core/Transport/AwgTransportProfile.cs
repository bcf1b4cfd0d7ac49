namespace RenleBex.Core.Transport;

using System.Collections.Immutable;

public sealed record AwgObfuscationProfile(
    int Jc,
    int Jmin,
    int Jmax,
    int S1,
    int S2,
    int S3,
    int S4,
    string H1,
    string H2,
    string H3,
    string H4);

/// <summary>
/// Record equality compares AllowedIps and Dns by underlying array reference, not by contents.
/// </summary>
public sealed record AwgTransportProfile(
    string EndpointIpv4,
    int EndpointPort,
    string AssignedIpv4,
    ImmutableArray<string> AllowedIps,
    ImmutableArray<string> Dns,
    int Mtu,
    string ServerPublicKey,
    AwgObfuscationProfile Obfuscation);
