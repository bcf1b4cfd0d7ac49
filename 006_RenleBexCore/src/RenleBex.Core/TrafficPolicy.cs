/*
 * Describes which applications' traffic the VPN should carry, and checks such a policy.
 * ApplicationIdentity names an app by platform, identifier and optional signer. TrafficPolicy
 * joins those identities with a schema version, revision and mode. Validate throws on the first
 * broken rule, and TrafficPolicyActivation turns that into a yes-or-no answer.
 */
using System.Collections.Generic;
using System.Globalization;

namespace RenleBex.Core;

public sealed record ApplicationIdentity(
    string Platform,
    string Identifier,
    string? SignerIdentity = null);

public sealed record TrafficPolicy(
    int SchemaVersion,
    int Revision,
    TrafficMode Mode,
    IReadOnlyList<ApplicationIdentity> Applications)
{
    /// <summary>
    /// Validate rejects a policy whose SchemaVersion differs from this value.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Revision 1, full VPN and an empty list, so this default passes Validate.
    /// </summary>
    public static TrafficPolicy FullVpnDefault { get; } = new(
        CurrentSchemaVersion,
        1,
        TrafficMode.FullVpn,
        []);

    /// <summary>
    /// Checks run in a fixed order: defined mode, schema, positive revision, list emptiness against
    /// mode, then each identity. The first failure throws, so a later rule may go unreported.
    /// </summary>
    public void Validate()
    {
        // Catches integers cast to TrafficMode that match no declared member.
        if (!Enum.IsDefined(typeof(TrafficMode), Mode))
        {
            throw new ArgumentException("Traffic policy contains an undefined mode.", nameof(Mode));
        }

        if (SchemaVersion != CurrentSchemaVersion)
        {
            throw new ArgumentOutOfRangeException(nameof(SchemaVersion), "Unsupported traffic-policy schema.");
        }

        if (Revision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Revision), "Traffic-policy revision must be positive.");
        }

        if (Mode == TrafficMode.FullVpn && Applications.Count > 0)
        {
            throw new ArgumentException(
                "Full VPN must not carry selective application identities.",
                nameof(Applications));
        }

        if ((Mode is TrafficMode.IncludeListed or TrafficMode.ExcludeListed)
            && Applications.Count == 0)
        {
            throw new ArgumentException(
                "Selective traffic modes require at least one application identity.",
                nameof(Applications));
        }

        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var identity in Applications)
        {
            if (string.IsNullOrWhiteSpace(identity.Platform)
                || string.IsNullOrWhiteSpace(identity.Identifier))
            {
                throw new ArgumentException(
                    "Application identities require platform and identifier.",
                    nameof(Applications));
            }

            // The record allows a null signer, but any listed identity must have one.
            if (string.IsNullOrWhiteSpace(identity.SignerIdentity))
            {
                throw new ArgumentException(
                    "Selective application identities require a signer identity.",
                    nameof(Applications));
            }

            // Trimmed parts are joined with newlines and compared ignoring case, so (" IOS ",
            // "app", "sig") duplicates ("ios", "App", "Sig").
            var key = string.Create(
                CultureInfo.InvariantCulture,
                $"{identity.Platform.Trim()}\n{identity.Identifier.Trim()}\n{identity.SignerIdentity.Trim()}");
            if (!identities.Add(key))
            {
                throw new ArgumentException(
                    "Traffic policy contains a duplicate application identity.",
                    nameof(Applications));
            }
        }
    }
}

public static class TrafficPolicyActivation
{
    /// <summary>
    /// ArgumentOutOfRangeException derives from ArgumentException, so every Validate failure shown
    /// here yields false instead of an exception.
    /// </summary>
    public static bool IsProductionSupported(TrafficPolicy policy)
    {
        try
        {
            policy.Validate();
        }
        catch (ArgumentException)
        {
            return false;
        }

        // A valid IncludeListed or ExcludeListed policy still returns false; only FullVpn passes.
        return policy.Mode == TrafficMode.FullVpn;
    }
}
