/*
 * Turns a verified transport profile into privileged request payloads and validates them before
 * returning, so bad profile data surfaces as ProtocolException at mapping time. Map builds the
 * connect payload from the profile's Awg section and a serialized copy of the signed envelope,
 * after checking that both carry the same EnvelopeSha256. MapServiceOwned calls Map and pairs the
 * private key with the envelope JSON. MapAwg builds only the connect payload, with no envelope
 * involved.
 */
using System.Text.Json;
using RenleBex.Core.Transport;

namespace RenleBex.Privileged.Protocol;

public static class VerifiedTransportProfileRequestMapper
{
    public static (ConnectPayload Payload, RealityConnectPayload RealityPayload) Map(
        VerifiedRealityTransportProfile profile,
        SignedTransportProfileEnvelope envelope,
        string privateKeyBase64)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(envelope);
        // Ordinal equality of the two digests ties the serialized envelope to the profile whose
        // fields are copied. A mismatch raises ArgumentException, not ProtocolException.
        if (!string.Equals(profile.EnvelopeSha256, envelope.EnvelopeSha256, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Verified profile and signed envelope do not match.",
                nameof(envelope));
        }

        var awg = profile.Awg;
        var obfuscation = awg.Obfuscation;
        // The profile's EndpointIpv4 fills the endpointHost argument, so it is checked by the host
        // rules rather than the IPv4-only rule applied to assignedIpv4.
        var payload = new ConnectPayload(
            privateKeyBase64,
            awg.ServerPublicKey,
            awg.AssignedIpv4,
            awg.Dns,
            awg.EndpointIpv4,
            awg.EndpointPort,
            awg.AllowedIps,
            obfuscation.Jc,
            obfuscation.Jmin,
            obfuscation.Jmax,
            obfuscation.S1,
            obfuscation.S2,
            obfuscation.S3,
            obfuscation.S4,
            obfuscation.H1,
            obfuscation.H2,
            obfuscation.H3,
            obfuscation.H4);
        var realityPayload = new RealityConnectPayload(
            JsonSerializer.Serialize(envelope, EnvelopeJson.Options));
        ProtocolValidators.Validate(payload);
        ProtocolValidators.Validate(realityPayload);
        return (payload, realityPayload);
    }

    public static ConnectTransportProfilePayload MapServiceOwned(
        VerifiedRealityTransportProfile profile,
        SignedTransportProfileEnvelope envelope,
        string privateKeyBase64)
    {
        // Map is called for its digest match and both validations. Only the envelope JSON is kept
        // from its result, and its ConnectPayload is discarded.
        var mapped = Map(profile, envelope, privateKeyBase64);
        var payload = new ConnectTransportProfilePayload(
            privateKeyBase64,
            mapped.RealityPayload.SignedEnvelopeJson);
        ProtocolValidators.Validate(payload);
        return payload;
    }

    public static ConnectPayload MapAwg(
        VerifiedRealityTransportProfile profile,
        string privateKeyBase64)
    {
        // Unlike Map, this has no envelope and no digest check, so only the Awg-derived fields are
        // validated.
        ArgumentNullException.ThrowIfNull(profile);
        var awg = profile.Awg;
        var obfuscation = awg.Obfuscation;
        var payload = new ConnectPayload(
            privateKeyBase64,
            awg.ServerPublicKey,
            awg.AssignedIpv4,
            awg.Dns,
            awg.EndpointIpv4,
            awg.EndpointPort,
            awg.AllowedIps,
            obfuscation.Jc,
            obfuscation.Jmin,
            obfuscation.Jmax,
            obfuscation.S1,
            obfuscation.S2,
            obfuscation.S3,
            obfuscation.S4,
            obfuscation.H1,
            obfuscation.H2,
            obfuscation.H3,
            obfuscation.H4);
        ProtocolValidators.Validate(payload);
        return payload;
    }
}
