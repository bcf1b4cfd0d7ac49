// Stand-in for the RenleBex backend API: signs the transport profile that binds a device's
// locked gaming winner, with an ECDSA P-256 key generated at each start, over RenleBex.Core's
// canonical encoding and envelope digest, as the tunnel service verifies it.
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using RenleBex.Core.Transport;

namespace RenleBex.Backend;

internal sealed class TransportProfileSigner : IDisposable
{
    // The service takes only low-S signatures: S at most half the P-256 group order.
    private static readonly BigInteger HalfOrder = BigInteger.Parse(
        "0FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551", NumberStyles.HexNumber) / 2;
    private static readonly JsonSerializerOptions SnakeCase = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public TransportProfileSigner() => SubjectPublicKeyInfo = key.ExportSubjectPublicKeyInfo();

    public byte[] SubjectPublicKeyInfo { get; }

    // The snake_case envelope: envelope_version, key_id, algorithm, profile, signature_base64, envelope_sha256.
    public JsonElement Sign(TransportProfileBody profile)
    {
        var unsigned = new SignedTransportProfileEnvelope(1, TransportProfileKeyId.FromSubjectPublicKeyInfo(SubjectPublicKeyInfo),
            TransportProfileEnvelopeVerifier.RequiredAlgorithm, profile, "", "");
        byte[] material = TransportProfileCanonicalEncoding.Encode(unsigned);
        byte[] signature;
        // ECDSA signatures are randomised: sign again until S is low.
        do signature = key.SignData(material, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        while (new BigInteger(signature.AsSpan(32), isUnsigned: true, isBigEndian: true) > HalfOrder);
        var signed = unsigned with { SignatureBase64 = Convert.ToBase64String(signature) };
        return JsonSerializer.SerializeToElement(signed with { EnvelopeSha256 = TransportProfileEnvelopeDigest.ComputeSha256(signed) }, SnakeCase);
    }

    public void Dispose() => key.Dispose();
}
