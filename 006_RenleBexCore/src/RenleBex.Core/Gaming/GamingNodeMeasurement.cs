/*
 * Describes one latency probe result for a gaming server, and records which server was selected,
 * why, and from which measurement. Validate checks a measurement against a clock value supplied by
 * the caller. It throws ArgumentException at the first rule that fails, so a measurement that
 * passes satisfies every rule below.
 */
using System.Text.RegularExpressions;

namespace RenleBex.Core.Gaming;

public sealed record GamingNodeMeasurement(
    string ServerId,
    int LossBasisPoints,
    long P95RttMicroseconds,
    long JitterMicroseconds,
    long MedianRttMicroseconds,
    int SuccessfulSamples,
    int AttemptedSamples,
    DateTimeOffset ObservedAt,
    TimeSpan FreshFor,
    int StaticRank)
{
    /// <summary>
    /// The ID is 1 to 64 characters: a lowercase letter or digit first, then lowercase letters,
    /// digits or hyphens.
    /// </summary>
    private static readonly Regex StableId = new("^[a-z0-9][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant);

    public void Validate(DateTimeOffset now)
    {
        if (!StableId.IsMatch(ServerId))
        {
            throw new ArgumentException("Gaming measurement server ID is invalid.");
        }

        // 10,000 basis points is 100% loss, so 250 means 2.5%.
        if (LossBasisPoints is < 0 or > 10_000)
        {
            throw new ArgumentException("Loss basis points are invalid.");
        }

        if (AttemptedSamples is < 3 or > 20 || SuccessfulSamples < 0
            || SuccessfulSamples > AttemptedSamples)
        {
            throw new ArgumentException("Gaming measurement sample count is invalid.");
        }

        // FreshFor must lie in (0, 10 minutes], and ObservedAt may be at most one minute ahead of
        // now. For example, a sample observed at 12:00 with FreshFor of 5 minutes is rejected once
        // now passes 12:05.
        if (FreshFor <= TimeSpan.Zero || FreshFor > TimeSpan.FromMinutes(10)
            || ObservedAt > now.AddMinutes(1) || ObservedAt + FreshFor < now)
        {
            throw new ArgumentException("Gaming measurement is stale or has invalid freshness.");
        }

        // The upper bound of 300,000,000 microseconds is 300 seconds.
        if (StaticRank < 0 || P95RttMicroseconds < 0 || JitterMicroseconds < 0 || MedianRttMicroseconds < 0
            || P95RttMicroseconds > 300_000_000 || JitterMicroseconds > 300_000_000
            || MedianRttMicroseconds > 300_000_000)
        {
            throw new ArgumentException("Gaming measurement value is invalid.");
        }
        // If no sample succeeded, every latency field must be zero.
        if (SuccessfulSamples == 0
            && (P95RttMicroseconds != 0 || JitterMicroseconds != 0 || MedianRttMicroseconds != 0))
        {
            throw new ArgumentException("Failed measurements cannot carry latency values.");
        }

        // The median-versus-P95 ordering is enforced only when at least one sample succeeded.
        if (SuccessfulSamples > 0 && P95RttMicroseconds < MedianRttMicroseconds)
        {
            throw new ArgumentException("P95 latency cannot be below median latency.");
        }
    }
}

public sealed record GamingNodeSelectionDecision(
    string ServerId,
    GamingSelectionReason Reason,
    GamingNodeMeasurement Measurement,
    DateTimeOffset SelectedAt,
    string? SessionId,
    int? ProbePlanRevision,
    string? ProbePlanSha256);
