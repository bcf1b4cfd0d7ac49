/*
 * Describes a time-limited set of network probe targets and checks it against the current clock
 * with Validate. Validate checks the plan-level bounds first and then each target, and throws
 * ArgumentException at the first rule broken. The schema version decides whether targets must name
 * a server: version 1 forbids it and version 2 requires it. Callers should run Validate before
 * using the plan, because the record itself enforces nothing on construction.
 */
using System.Collections.Immutable;
using System.Text.RegularExpressions;

namespace RenleBex.Core.Diagnostics;

public sealed record ProbeTarget(
    string Id,
    string Host,
    int Port,
    ProbeProtocol Protocol,
    ProbeAddressFamily AddressFamily,
    string? ServerId = null);

public sealed record ProbePlan(
    int SchemaVersion,
    int Revision,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    int SampleCount,
    TimeSpan PerSampleTimeout,
    ImmutableArray<ProbeTarget> Targets)
{
    public const int CurrentSchemaVersion = 2;

    private const string OwnedProbeSuffix = ".probe.renlebex.example";

    /// <summary>
    /// Accepts 1 to 64 characters: a lowercase letter or digit first, then lowercase letters,
    /// digits or hyphens. The same pattern is used for target IDs and server IDs.
    /// </summary>
    private static readonly Regex StableId = new("^[a-z0-9][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant);

    public void Validate(DateTimeOffset now)
    {
        if (SchemaVersion is not (1 or CurrentSchemaVersion))
        {
            throw new ArgumentException("Unsupported probe-plan schema.");
        }

        if (Revision <= 0)
        {
            throw new ArgumentException("Probe-plan revision must be positive.");
        }

        // The issue time may be up to five minutes ahead of now, and the lifetime must be positive
        // and at most 24 hours. For example, a plan issued at 10:00 and expiring at 10:30 is
        // rejected from 10:30 onward.
        if (
            IssuedAt > now.AddMinutes(5)
            || ExpiresAt <= now
            || ExpiresAt <= IssuedAt
            || ExpiresAt - IssuedAt > TimeSpan.FromHours(24))
        {
            throw new ArgumentException("Probe-plan lifetime is invalid or unbounded.");
        }

        if (SampleCount is < 3 or > 20)
        {
            throw new ArgumentException("Probe sample count is outside the bounded policy.");
        }

        if (PerSampleTimeout < TimeSpan.FromMilliseconds(250) || PerSampleTimeout > TimeSpan.FromSeconds(5))
        {
            throw new ArgumentException("Probe timeout is outside the bounded policy.");
        }

        // IsDefault is tested first because reading Length on a default ImmutableArray throws.
        if (Targets.IsDefault || Targets.Length is < 1 or > 16)
        {
            throw new ArgumentException("Probe target count is outside the bounded policy.");
        }

        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var target in Targets)
        {
            if (
                !Enum.IsDefined(typeof(ProbeProtocol), target.Protocol)
                || !Enum.IsDefined(typeof(ProbeAddressFamily), target.AddressFamily))
            {
                throw new ArgumentException("Probe target contains an undefined protocol or address family.");
            }

            // Because of short-circuiting, an ID that fails the pattern is never added to the set.
            // Duplicates are detected with ordinal, case-sensitive comparison.
            if (!StableId.IsMatch(target.Id) || !identifiers.Add(target.Id))
            {
                throw new ArgumentException("Probe target IDs must be unique and stable.");
            }

            if (SchemaVersion == 1 && target.ServerId is not null)
            {
                throw new ArgumentException("Probe-plan schema 1 cannot bind targets to servers.");
            }

            // A schema-2 plan therefore guarantees that every target has a non-null ServerId
            // matching StableId, and GamingMeasurementAssembler depends on this.
            if (SchemaVersion == CurrentSchemaVersion
                && (target.ServerId is null || !StableId.IsMatch(target.ServerId)))
            {
                throw new ArgumentException("Probe-plan schema 2 requires a canonical server binding.");
            }

            if (target.Port is < 1 or > 65_535)
            {
                throw new ArgumentException("Probe target port is invalid.");
            }

            // The host must already be lowercase, so the case-insensitive suffix test behaves the
            // same as an ordinal one. It must also be a DNS name of at most 253 characters that
            // ends in the owned probe suffix.
            if (
                target.Host.Length > 253
                || target.Host != target.Host.ToLowerInvariant()
                || Uri.CheckHostName(target.Host) != UriHostNameType.Dns
                || !target.Host.EndsWith(OwnedProbeSuffix, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Probe targets must use a RenleBex-owned probe hostname.");
            }
        }
    }
}
