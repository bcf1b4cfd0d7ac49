/*
 * Combines a schema-2 probe plan with a diagnostics snapshot to build one GamingNodeMeasurement
 * per plan target, in the same order as the targets. Both inputs are validated against the same
 * clock, and each target must bind a distinct server that has an entry in staticRanks. Each target
 * needs exactly one observation for each of the four metrics. A target with total loss and no
 * replies becomes a sentinel measurement. Otherwise, loss in percent becomes basis points and
 * latencies in milliseconds become microseconds, so GamingNodeScorer can compare plain integers.
 */
using RenleBex.Core.Diagnostics;

namespace RenleBex.Core.Gaming;

public static class GamingMeasurementAssembler
{
    private static readonly string[] Metrics = ["packet-loss", "rtt-median", "rtt-p95", "jitter"];

    public static IReadOnlyList<GamingNodeMeasurement> Assemble(
        ProbePlan plan,
        DiagnosticsSnapshot snapshot,
        IReadOnlyDictionary<string, int> staticRanks,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(staticRanks);
        // Validation runs before the schema check, so a malformed plan reports its own error
        // first.
        plan.Validate(now);
        snapshot.Validate(now);
        if (plan.SchemaVersion != ProbePlan.CurrentSchemaVersion)
        {
            throw new InvalidDataException("Gaming measurement requires probe-plan schema 2.");
        }

        var measurements = new List<GamingNodeMeasurement>();
        var observedServers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var target in plan.Targets)
        {
            // Schema-2 validation already rules out a null ServerId. The Add check also rejects
            // two targets with different IDs that point to the same server.
            if (target.ServerId is null || !observedServers.Add(target.ServerId))
            {
                throw new InvalidDataException("Gaming measurement requires one signed reflector target per server.");
            }

            if (!staticRanks.TryGetValue(target.ServerId, out var staticRank))
            {
                throw new InvalidDataException("Gaming measurement is missing the candidate static rank.");
            }

            var targetEvidence = snapshot.Observations
                .Where(value => string.Equals(value.TargetId, target.Id, StringComparison.Ordinal))
                .ToArray();
            // DistinctBy keeps the first observation for each metric, so duplicates vanish from
            // the dictionary but still count in targetEvidence. The next check needs both a raw
            // count of exactly four and all four names present. For example, two packet-loss rows
            // plus median and p95 gives four rows but no jitter, so it is rejected.
            var evidence = targetEvidence.DistinctBy(value => value.Metric, StringComparer.Ordinal)
                .ToDictionary(value => value.Metric, StringComparer.Ordinal);
            if (targetEvidence.Length != Metrics.Length || Metrics.Any(metric => !evidence.ContainsKey(metric)))
            {
                throw new InvalidDataException("Gaming measurement evidence is incomplete or duplicated.");
            }

            // Required guarantees a non-null Value in percent, which makes the null-forgiving
            // accesses below safe.
            var loss = Required(evidence["packet-loss"], "percent");
            // The sentinel path applies only when loss is at least 100% and all three latency
            // metrics are explicit no-reply entries. If loss is 100% but latency values are
            // present or malformed, the code falls through to Required, which decides whether they
            // are usable.
            if (loss.Value!.Value >= 100.0d
                && IsNoReply(evidence["rtt-median"])
                && IsNoReply(evidence["rtt-p95"])
                && IsNoReply(evidence["jitter"]))
            {
                // 10,000 basis points is 100% loss. GamingNodeScorer excludes any candidate at
                // that value, so this entry is recorded but can never be selected. The zeroes fill
                // the latency fields and the successful-sample count.
                measurements.Add(
                    new GamingNodeMeasurement(
                        target.ServerId,
                        10_000,
                        0,
                        0,
                        0,
                        0,
                        loss.SampleCount,
                        loss.ObservedAt,
                        loss.FreshFor,
                        staticRank));
                continue;
            }

            var median = Required(evidence["rtt-median"], "ms");
            var p95 = Required(evidence["rtt-p95"], "ms");
            var jitter = Required(evidence["jitter"], "ms");
            // The three latency metrics must come from the same number of samples. The loss sample
            // count is allowed to differ.
            if (median.SampleCount != p95.SampleCount || median.SampleCount != jitter.SampleCount)
            {
                throw new InvalidDataException("Gaming latency evidence sample counts disagree.");
            }

            // The combined measurement takes the oldest observation time and the shortest
            // freshness window, so it is only as fresh as its stalest metric.
            var observedAt = new[] { loss.ObservedAt, median.ObservedAt, p95.ObservedAt, jitter.ObservedAt }.Min();
            var freshFor = new[] { loss.FreshFor, median.FreshFor, p95.FreshFor, jitter.FreshFor }.Min();
            measurements.Add(
                new GamingNodeMeasurement(
                    target.ServerId,
                    checked((int)Math.Round(loss.Value.Value * 100.0d, MidpointRounding.AwayFromZero)),
                    ToMicroseconds(p95.Value!.Value),
                    ToMicroseconds(jitter.Value!.Value),
                    ToMicroseconds(median.Value!.Value),
                    median.SampleCount,
                    loss.SampleCount,
                    observedAt,
                    freshFor,
                    staticRank));
        }

        return measurements;
    }

    /// <summary>
    /// A no-reply entry has no value, reason "no-replies", unit ms and zero samples; all four must
    /// hold.
    /// </summary>
    private static bool IsNoReply(NetworkObservation observation)
    {
        return observation.Value is null
            && string.Equals(observation.UnavailableReason, "no-replies", StringComparison.Ordinal)
            && string.Equals(observation.Unit, "ms", StringComparison.Ordinal)
            && observation.SampleCount == 0;
    }

    /// <summary>
    /// Rejects any observation that lacks a value, carries an unavailable reason, or uses a unit
    /// other than the expected one (exact, case-sensitive match).
    /// </summary>
    private static NetworkObservation Required(NetworkObservation observation, string unit)
    {
        if (
            observation.Value is null
            || observation.UnavailableReason is not null
            || !string.Equals(observation.Unit, unit, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Gaming measurement evidence is unavailable or has the wrong unit.");
        }

        return observation;
    }

    /// <summary>
    /// For example, 0.0005 ms gives 0.5, which rounds to 1 µs. checked throws instead of wrapping
    /// when the result does not fit in a long.
    /// </summary>
    private static long ToMicroseconds(double milliseconds)
    {
        return checked((long)Math.Round(milliseconds * 1_000.0d, MidpointRounding.AwayFromZero));
    }
}
