/*
 * A snapshot of connection statistics. Latency, quality and sample lists default to null, while
 * session time and byte counts default to zero.
 */
namespace RenleBex.Core;

public sealed record ConnectionMetrics(
    int? LatencyMs = null,
    int? RouteQualityPercent = null,
    TimeSpan SessionTime = default,
    long DownloadedBytes = 0,
    long UploadedBytes = 0,
    IReadOnlyList<double>? LatencySamples = null,
    IReadOnlyList<double>? QualitySamples = null);
