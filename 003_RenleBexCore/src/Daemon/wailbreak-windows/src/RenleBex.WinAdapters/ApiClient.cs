using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using RenleBex.Core.Connection;
using RenleBex.Core.Diagnostics;
using RenleBex.Core.Enrollment;

namespace RenleBex.WinAdapters;

public sealed record DeviceSummary(
  long Id,
  [property: JsonPropertyName("name")] string Name,
  [property: JsonPropertyName("platform")] string Platform,
  [property: JsonPropertyName("assigned_vpn_ip")] string AssignedVpnIp,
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
