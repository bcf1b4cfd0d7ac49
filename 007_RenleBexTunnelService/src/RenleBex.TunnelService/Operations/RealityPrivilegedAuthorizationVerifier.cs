/*
 * Turns a connect payload into a verified REALITY profile or throws UnauthorizedAccessException.
 * Steps run in order: payload validation, the release capability gate, envelope JSON decoding,
 * signature and revision verification against the one configured signer, and finally the device
 * binding claim. Each rejection logs only the stage name, not payload contents.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RenleBex.Core.Transport;
using RenleBex.Privileged.Protocol;
using RenleBex.TunnelService.Coordination;
using RenleBex.TunnelService.Transport;
using Microsoft.Extensions.Logging;

namespace RenleBex.TunnelService.Operations;

// Compose the independent signed-profile and machine-bound transport identity authorities for helpers.
public sealed class RealityPrivilegedAuthorizationVerifier
{
    /// <summary>
    /// Snake-case names with unknown members rejected. Depth 12 bounds nesting in the envelope.
    /// </summary>
    private static readonly JsonSerializerOptions BackendEnvelopeJson = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 12,
    };

    private RealityNativeCapability capability;
    private IClock clock;
    private IRealityDeviceBindingAuthority bindings;
    private readonly ILogger<RealityPrivilegedAuthorizationVerifier>? logger;
    public RealityPrivilegedAuthorizationVerifier(RealityNativeCapability capability, IClock clock, IRealityDeviceBindingAuthority bindings, ILogger<RealityPrivilegedAuthorizationVerifier>? logger = null) { this.capability = capability; this.clock = clock; this.bindings = bindings; this.logger = logger; }

    public async ValueTask<VerifiedRealityTransportProfile> VerifyAsync(ConnectTransportProfilePayload payload, AuthenticatedClientContext client, CancellationToken token)
    {
        ProtocolValidators.Validate(payload);
        // Checked after payload validation but before any parsing, so a disabled capability
        // refuses every request.
        if (!capability.ReleaseEnabled) throw new UnauthorizedAccessException("REALITY authorization is unavailable.");
        SignedTransportProfileEnvelope envelope;
        // Decode the snake-case envelope without changing its signed bytes.
        try { envelope = JsonSerializer.Deserialize<SignedTransportProfileEnvelope>(payload.SignedEnvelopeJson, BackendEnvelopeJson) ?? throw new JsonException(); }
        catch (JsonException exception) { logger?.LogWarning("REALITY profile authorization rejected at EnvelopeJson."); throw new UnauthorizedAccessException("REALITY signed envelope is invalid.", exception); }
        try
        {
            // The verifier is built per call trusting only the capability's signer key, with the
            // current clock time and minimum revision supplied.
            var verified = new TransportProfileEnvelopeVerifier([capability.SignerSpki]).VerifyRealitySelfBound(envelope, clock.UtcNow, capability.MinimumRevision);
            // The binding is claimed only after the signature check passes, so an unsigned profile
            // never writes the binding file.
            if (!await bindings.AcceptAsync(verified, client, payload.PrivateKeyBase64, token).ConfigureAwait(false))
            {
                logger?.LogWarning("REALITY profile authorization rejected at DeviceBinding.");
                throw new UnauthorizedAccessException("REALITY device binding is unauthorized.");
            }
            return verified;
        }
        catch (Exception exception) when (exception is ArgumentException or System.Security.Cryptography.CryptographicException) { logger?.LogWarning("REALITY profile authorization rejected at SignedEnvelope."); throw new UnauthorizedAccessException("REALITY signed envelope is unauthorized.", exception); }
    }
}
