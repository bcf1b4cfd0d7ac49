/*
 * Reads the installed probe-plan trust file once and answers two questions. The first is which
 * signing keys a plan must verify against, through the Verifier built from the file's keys. The
 * second is which pinned IP address a plan target may be measured at. Load checks the whole file
 * up front and turns an empty document, an unsupported schema, rejected keys or a duplicated node
 * into InvalidDataException. Resolve then only looks targets up in the read-only node map.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenleBex.Core.Diagnostics;

namespace RenleBex.WinAdapters;

// The installed probe-plan trust (probe-plan-trust.json beside the app): the
// signing keys a probe plan must verify against, and the known nodes whose
// reflectors a plan may target, each at its installed (pinned) address.
internal sealed class InstalledProbePlanTrust
{
    public const string FileName = "probe-plan-trust.json";

    /// <summary>
    /// Keyed by the (server id, host) pair, so one server may list several hosts; only a repeat of
    /// the exact pair counts as a duplicate.
    /// </summary>
    private readonly IReadOnlyDictionary<(string ServerId, string Host), IPAddress> knownNodes;

    private InstalledProbePlanTrust(ProbePlanEnvelopeVerifier verifier, IReadOnlyDictionary<(string, string), IPAddress> knownNodes)
    {
        Verifier = verifier;
        this.knownNodes = knownNodes;
    }

    public ProbePlanEnvelopeVerifier Verifier { get; }

    public static InstalledProbePlanTrust Load(string installDir)
    {
        TrustDocument document = JsonSerializer.Deserialize<TrustDocument>(
            File.ReadAllBytes(Path.Combine(installDir, FileName)))
            ?? throw new InvalidDataException("Probe-plan trust is empty.");
        if (document.SchemaVersion != 1) throw new InvalidDataException("Unsupported probe-plan trust schema.");

        ProbePlanEnvelopeVerifier verifier;
        try
        {
            verifier = new ProbePlanEnvelopeVerifier(document.SigningKeys.Select(Convert.FromBase64String));
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException("Probe-plan trust signing keys are invalid.", exception);
        }

        var nodes = new Dictionary<(string, string), IPAddress>();
        foreach (KnownNode node in document.KnownNodes)
        {
            // IPAddress.Parse throws for an unreadable address, so one bad node fails the whole
            // load rather than being skipped.
            if (!nodes.TryAdd((node.ServerId, node.Host), IPAddress.Parse(node.Address)))
                throw new InvalidDataException("Probe-plan trust lists a known node twice.");
        }
        return new InstalledProbePlanTrust(verifier, nodes);
    }

    // The pinned reflector endpoint of a plan target; a target outside the
    // known nodes fails closed.
    public IPEndPoint Resolve(ProbeTarget target)
    {
        // Refuses a target when it has no server id, when its (server id, host) pair is not
        // installed, or when the pinned address family differs from the target's. For example, a
        // pinned IPv4 address for a target marked IPv6 is refused. Only the address is pinned; the
        // port comes from the plan.
        if (target.ServerId is null ||
            !knownNodes.TryGetValue((target.ServerId, target.Host), out IPAddress? address) ||
            (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) != (target.AddressFamily == ProbeAddressFamily.IPv6))
        {
            throw new InvalidDataException("Probe-plan target is not an installed known node.");
        }
        return new IPEndPoint(address, target.Port);
    }

    private sealed record TrustDocument(
        [property: JsonPropertyName("schema_version"), JsonRequired] int SchemaVersion,
        [property: JsonPropertyName("signing_keys"), JsonRequired] string[] SigningKeys,
        [property: JsonPropertyName("known_nodes"), JsonRequired] KnownNode[] KnownNodes);

    private sealed record KnownNode(
        [property: JsonPropertyName("server_id"), JsonRequired] string ServerId,
        [property: JsonPropertyName("host"), JsonRequired] string Host,
        [property: JsonPropertyName("address"), JsonRequired] string Address);
}
