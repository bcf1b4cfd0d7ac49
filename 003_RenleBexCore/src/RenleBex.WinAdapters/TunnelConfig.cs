/*
 * Carries one tunnel's settings: private key, assigned address and DNS, the Jc–S4 integers, the
 * H1–H4 strings, and the server peer's key, endpoint and allowed IPs.
 */
namespace RenleBex.WinAdapters;

public sealed record TunnelConfig(
    string PrivateKeyBase64, string AssignedVpnIp, string Dns,
    int Jc, int Jmin, int Jmax, int S1, int S2, int S3, int S4,
    string H1, string H2, string H3, string H4,
    string ServerPublicKeyBase64, string EndpointHost, int EndpointPort, string AllowedIps);
