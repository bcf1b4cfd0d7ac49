/*
 * Produces the envelope's SHA-256 fingerprint. It hashes a length-prefixed domain tag, then the
 * canonical encoding, then the decoded signature bytes, so changing any encoded field or the
 * signature changes the digest.
 */
using System.Security.Cryptography;
using System.Text;

namespace RenleBex.Core.Transport;

public static class TransportProfileEnvelopeDigest
{
    private const string Domain = "RenleBex.SignedTransportProfileEnvelopeDigest.v1";

    public static string ComputeSha256(SignedTransportProfileEnvelope envelope)
    {
        var signature = TransportProfileEnvelopeVerifier.DecodeSignature(envelope.SignatureBase64);
        var canonical = TransportProfileCanonicalEncoding.Encode(envelope);
        using var stream = new MemoryStream();
        TransportProfileCanonicalEncoding.WriteBytes(stream, Encoding.UTF8.GetBytes(Domain));
        TransportProfileCanonicalEncoding.WriteBytes(stream, canonical);
        TransportProfileCanonicalEncoding.WriteBytes(stream, signature);
        // Yields 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
    }
}
