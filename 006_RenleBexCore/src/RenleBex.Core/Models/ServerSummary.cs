/*
 * A compact server entry in which country, latency and favourite flag are optional.
 */
namespace RenleBex.Core;

public sealed record ServerSummary(
    string Id,
    string DisplayName,
    string? CountryCode = null,
    int? LatencyMs = null,
    bool IsFavorite = false);
