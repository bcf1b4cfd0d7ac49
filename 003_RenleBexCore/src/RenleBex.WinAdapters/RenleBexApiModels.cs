/*
 * Immutable records, compared by value, carry device, gaming-candidate, probe-plan and
 * peer-provisioning data. Only DeviceSummary maps its fields to JSON names.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using RenleBex.Core.Diagnostics;

namespace RenleBex.WinAdapters;

/// <summary>
/// Every field except Id maps to a snake_case JSON name; Id keeps the serializer's default naming.
/// Timestamps stay raw strings, so any date parsing is left to callers.
/// </summary>
public sealed record DeviceSummary(
  long Id,
  [property: JsonPropertyName("name")] string Name,
  [property: JsonPropertyName("platform")] string Platform,
  [property: JsonPropertyName("assigned_vpn_ip")] string? AssignedVpnIp,
  [property: JsonPropertyName("provisioning_state")] string ProvisioningState,
  [property: JsonPropertyName("revoked_at")] string? RevokedAt,
  [property: JsonPropertyName("created_at")] string? CreatedAt,
  [property: JsonPropertyName("last_seen_at")] string? LastSeenAt);

public sealed record GamingProbeReflector(
  string Id,
  string ServerId,
  string Host,
  int Port,
  ProbeProtocol Protocol,
  ProbeAddressFamily AddressFamily);

/// <summary>
/// A default ImmutableArray has no backing array, so check Reflectors.IsDefault before enumerating
/// it.
/// </summary>
public sealed record GamingCandidate(
  string ServerId,
  string Name,
  string? CountryCode,
  string? City,
  int AutomaticRank,
  System.Collections.Immutable.ImmutableArray<GamingProbeReflector> Reflectors);

public sealed record GamingCandidateSnapshot(
  int SchemaVersion,
  string SnapshotSha256,
  System.Collections.Immutable.ImmutableArray<GamingCandidate> Candidates);

public sealed record DownloadedProbePlan(
  SignedProbePlanEnvelope Envelope,
  string EnvelopeSha256);

/// <summary>
/// Allowed IPs and DNS are each one string, and the signed transport profile stays unparsed JSON
/// text, null when absent.
/// </summary>
public sealed record ProvisionedPeer(
  string AssignedVpnIp,
  string ServerPublicKey,
  string EndpointHost,
  int EndpointPort,
  string AllowedIps,
  string Dns,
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
  string H4,
  string? SignedTransportProfileJson);
