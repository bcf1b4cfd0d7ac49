/*
 * Holds one network measurement, or a stable reason it could not be taken, together with the probe
 * context it belongs to. Validate returns nothing when every bound holds and throws
 * ArgumentException at the first rule it breaks. The orchestrator calls it on each observation a
 * source returns, passing the time it read before verifying the plan.
 */
using System.Text.RegularExpressions;

namespace RenleBex.Core.Diagnostics;

public sealed record NetworkObservation(
    string Metric,
    double? Value,
    string Unit,
    DiagnosticPhase Phase,
    DiagnosticTargetKind TargetKind,
    string TargetId,
    ProbeProtocol Protocol,
    ProbeAddressFamily AddressFamily,
    int SampleCount,
    DateTimeOffset ObservedAt,
    TimeSpan FreshFor,
    ObservationConfidence Confidence,
    string? UnavailableReason)
{
    /// <summary>
    /// All three patterns are the same: a lowercase letter or digit, then up to 63 more lowercase
    /// letters, digits or hyphens, for at most 64 characters. The \z anchor rejects a trailing
    /// newline that $ would allow.
    /// </summary>
    private static readonly Regex StableMetric = new(@"^[a-z0-9][a-z0-9-]{0,63}\z", RegexOptions.CultureInvariant);
    private static readonly Regex StableTargetId = new(@"^[a-z0-9][a-z0-9-]{0,63}\z", RegexOptions.CultureInvariant);
    private static readonly Regex StableReason = new(@"^[a-z0-9][a-z0-9-]{0,63}\z", RegexOptions.CultureInvariant);
    private static readonly HashSet<string> Units = new(StringComparer.Ordinal) { "ms", "percent", "bytes", "seconds", "count" };

    public void Validate(DateTimeOffset now)
    {
        if (!Enum.IsDefined(Phase) || !Enum.IsDefined(TargetKind) || !Enum.IsDefined(Protocol) ||
            !Enum.IsDefined(AddressFamily) || !Enum.IsDefined(Confidence))
            throw new ArgumentException("Diagnostic observation contains an undefined enum value.");
        if (!StableMetric.IsMatch(Metric) || !StableTargetId.IsMatch(TargetId) || !Units.Contains(Unit))
            throw new ArgumentException("Diagnostic metric, target ID, or unit is invalid.");
        // With now at 12:00 and FreshFor of ten minutes, a stamp of 11:45 expired at 11:55 and is
        // rejected. Stamps up to 12:05 are tolerated as clock skew.
        if (ObservedAt > now.AddMinutes(5) || FreshFor <= TimeSpan.Zero || FreshFor > TimeSpan.FromHours(24) ||
            ObservedAt + FreshFor < now)
            throw new ArgumentException("Diagnostic observation time or freshness is invalid.");
        var hasValue = Value is not null;
        var hasReason = !string.IsNullOrWhiteSpace(UnavailableReason);
        // Fails when both are present or both are absent: a measured observation carries no
        // reason, and an unavailable one must carry a reason.
        if (hasValue == hasReason)
            throw new ArgumentException("Observation requires exactly one measured value or unavailable reason.");
        if (hasReason && !StableReason.IsMatch(UnavailableReason!))
            throw new ArgumentException("Unavailable reason must be a bounded stable code.");
        if (hasValue && (!double.IsFinite(Value!.Value) || Value.Value < 0 || SampleCount <= 0))
            throw new ArgumentException("Measured observation value or sample count is invalid.");
        // An unavailable observation may report zero samples but not a negative count.
        if (!hasValue && SampleCount < 0) throw new ArgumentException("Unavailable observation sample count is invalid.");
        // Applies a per-unit ceiling, so 100.5 percent or 300001 ms is rejected. The zero arm is
        // never reached, because the unit was already checked against the set.
        if (hasValue && Value!.Value > Unit switch {
            "ms" => 300_000,
            "percent" => 100,
            "bytes" => 1_048_576,
            "seconds" => 86_400,
            "count" => 1_000_000,
            _ => 0
        }) throw new ArgumentException("Diagnostic observation exceeds its unit-specific bound.");
    }
}
