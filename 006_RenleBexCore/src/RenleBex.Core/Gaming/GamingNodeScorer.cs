/*
 * Picks one gaming server from assembled measurements and records why it won. Select first
 * validates the optional session commitment, then validates every measurement against now and
 * rejects duplicate server IDs. It keeps only candidates with at least three successful samples
 * and less than total loss. These are ranked by loss, then p95 RTT, jitter, median RTT, static
 * rank and finally server ID. The reason comes from comparing the winner with the runner-up alone,
 * and the commitment values are copied unchanged into the decision.
 */
using System.Text.RegularExpressions;
using RenleBex.Core.Diagnostics;

namespace RenleBex.Core.Gaming;

public sealed class GamingNodeScorer : IGamingNodeScorer
{
    private static readonly Regex SessionIdPattern = new("^[A-Za-z0-9._-]{1,64}$", RegexOptions.CultureInvariant);
    private static readonly Regex DigestPattern = new("^[a-f0-9]{64}$", RegexOptions.CultureInvariant);

    public GamingNodeSelectionDecision Select(
        IReadOnlyList<GamingNodeMeasurement> measurements,
        DateTimeOffset now,
        string? sessionId = null,
        int? probePlanRevision = null,
        string? probePlanSha256 = null)
    {
        ArgumentNullException.ThrowIfNull(measurements);
        // The commitment is checked before anything else, so a bad commitment fails even when the
        // measurement list is empty.
        ValidateCommitment(sessionId, probePlanRevision, probePlanSha256);
        if (measurements.Count == 0)
        {
            throw new InvalidOperationException("No gaming candidates were measured.");
        }

        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var measurement in measurements)
        {
            ArgumentNullException.ThrowIfNull(measurement);
            measurement.Validate(now);
            if (!identifiers.Add(measurement.ServerId))
            {
                throw new ArgumentException("Duplicate gaming candidate evidence.");
            }
        }

        // The sentinel measurements from GamingMeasurementAssembler, with 10,000 loss basis
        // points, always fail this filter.
        var eligible = measurements
            .Where(value => value.SuccessfulSamples >= 3 && value.LossBasisPoints < 10_000)
            .ToArray();
        if (eligible.Length == 0)
        {
            throw new InvalidOperationException("No gaming candidate has sufficient fresh evidence.");
        }

        // Every key sorts ascending, so lower is better. Ordinal ServerId ordering makes the
        // result deterministic even when all metrics are equal.
        var ordered = eligible
            .OrderBy(value => value.LossBasisPoints)
            .ThenBy(value => value.P95RttMicroseconds)
            .ThenBy(value => value.JitterMicroseconds)
            .ThenBy(value => value.MedianRttMicroseconds)
            .ThenBy(value => value.StaticRank)
            .ThenBy(value => value.ServerId, StringComparer.Ordinal)
            .ToArray();
        var winner = ordered[0];
        // Only the runner-up is passed on, because the sort already guarantees the winner is no
        // worse than everyone else on each key in turn.
        var reason = DetermineReason(winner, ordered.Skip(1).Take(1));
        return new GamingNodeSelectionDecision(
            winner.ServerId,
            reason,
            winner,
            now,
            sessionId,
            probePlanRevision,
            probePlanSha256);
    }

    /// <summary>
    /// Returns the first key on which the winner differs from the rival; the sort means the winner
    /// is strictly better on that key. For example, equal loss with p95 of 20,000 µs against 25,000
    /// µs gives LowestP95Latency. With a single eligible candidate there are no rivals, so
    /// StableServerIdTieBreak is returned.
    /// </summary>
    private static GamingSelectionReason DetermineReason(
        GamingNodeMeasurement winner,
        IEnumerable<GamingNodeMeasurement> others)
    {
        var rivals = others.ToArray();
        if (rivals.Any(value => value.LossBasisPoints != winner.LossBasisPoints))
        {
            return GamingSelectionReason.LowestLoss;
        }

        if (rivals.Any(value => value.P95RttMicroseconds != winner.P95RttMicroseconds))
        {
            return GamingSelectionReason.LowestP95Latency;
        }

        if (rivals.Any(value => value.JitterMicroseconds != winner.JitterMicroseconds))
        {
            return GamingSelectionReason.LowestJitter;
        }

        if (rivals.Any(value => value.MedianRttMicroseconds != winner.MedianRttMicroseconds))
        {
            return GamingSelectionReason.LowestMedianLatency;
        }

        if (rivals.Any(value => value.StaticRank != winner.StaticRank))
        {
            return GamingSelectionReason.StaticRankTieBreak;
        }

        return GamingSelectionReason.StableServerIdTieBreak;
    }

    /// <summary>
    /// All three values must be absent, or all must be valid. A revision of null, zero or a
    /// negative number fails "is not &gt; 0". The digest must be exactly 64 lowercase hex
    /// characters.
    /// </summary>
    private static void ValidateCommitment(string? sessionId, int? revision, string? digest)
    {
        if (sessionId is null && revision is null && digest is null)
        {
            return;
        }

        if (
            sessionId is null
            || !SessionIdPattern.IsMatch(sessionId)
            || revision is not > 0
            || digest is null
            || !DigestPattern.IsMatch(digest))
        {
            throw new ArgumentException("Gaming selection commitment is incomplete or invalid.");
        }
    }
}
