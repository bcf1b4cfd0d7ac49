/*
 * Checks that a diagnostics snapshot is acceptable. It must use Full VPN mode and schema 1, and
 * have a non-blank session ID of at most 64 characters. It must be created within five minutes
 * either side of the caller's clock, and hold at most 128 observations, each validated on its own
 * and unique by identity.
 */
using System.Collections.Immutable;

namespace RenleBex.Core.Diagnostics;

public sealed record DiagnosticsSnapshot(
    int SchemaVersion,
    string SessionId,
    TrafficMode EffectiveMode,
    DateTimeOffset CreatedAt,
    ImmutableArray<NetworkObservation> Observations)
{
    public void Validate(DateTimeOffset now)
    {
        if (!Enum.IsDefined(EffectiveMode) || EffectiveMode != TrafficMode.FullVpn)
            throw new ArgumentException("Phase-1 diagnostics require Full VPN as the effective mode.");
        if (SchemaVersion != 1) throw new ArgumentException("Unsupported diagnostics schema.");
        if (string.IsNullOrWhiteSpace(SessionId) || SessionId.Length > 64)
            throw new ArgumentException("Diagnostics session ID is invalid.");
        // IsDefault catches an uninitialized ImmutableArray, which would otherwise throw on Length
        // or enumeration.
        if (Observations.IsDefault || CreatedAt > now.AddMinutes(5) || CreatedAt < now.AddMinutes(-5) ||
            Observations.Length > 128) throw new ArgumentException("Diagnostics snapshot bounds are invalid.");
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var observation in Observations)
        {
            observation.Validate(now);
            // Only these identifying fields form the key, so two observations differing in other
            // values still count as duplicates.
            var key = $"{observation.Metric}|{observation.Phase}|{observation.TargetKind}|{observation.TargetId}|" +
                $"{observation.Protocol}|{observation.AddressFamily}";
            if (!keys.Add(key)) throw new ArgumentException("Diagnostics snapshot contains a duplicate observation.");
        }
    }
}
