/*
 * Computes a lowercase hex SHA-256 identifier for a signed probe-plan envelope. It hashes a
 * length-prefixed sequence of a fixed domain string, the envelope's canonical encoding and the raw
 * signature bytes. The signature must be canonical Base64 first, so two spellings of the same
 * bytes cannot yield different digests.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace RenleBex.Core.Diagnostics;

// Domain-separated digest over the canonical envelope bytes and the decoded signature.
public static class ProbePlanEnvelopeDigest
{
    private const string Domain = "RenleBex.SignedProbePlanEnvelopeDigest.v1";

    public static string ComputeSha256(SignedProbePlanEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // 88 Base64 characters encode exactly 64 bytes, ending in two padding characters.
        if (envelope.SignatureBase64 == null || envelope.SignatureBase64.Length != 88)
        {
            throw new ArgumentException("Probe-plan signature text length is invalid.");
        }
        byte[] signature;
        try { signature = Convert.FromBase64String(envelope.SignatureBase64); }
        catch (FormatException exception) { throw new ArgumentException("Probe-plan signature is not Base64.", exception); }
        // Re-encoding must reproduce the input exactly, so any non-canonical spelling is refused.
        if (signature.Length != 64 || Convert.ToBase64String(signature) != envelope.SignatureBase64)
        {
            throw new ArgumentException("Probe-plan signature encoding is not canonical.");
        }
        var envelopeBytes = ProbePlanCanonicalEncoding.Encode(envelope);
        using var stream = new MemoryStream();
        WriteBytes(stream, Encoding.UTF8.GetBytes(Domain));
        WriteBytes(stream, envelopeBytes);
        WriteBytes(stream, signature);
        return Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
    }

    /// <summary>
    /// Writes a four-byte big-endian length before each field, so field boundaries are unambiguous.
    /// For example, 64 signature bytes are preceded by 00 00 00 40.
    /// </summary>
    private static void WriteBytes(Stream stream, byte[] value)
    {
        Span<byte> length = stackalloc byte[sizeof(int)];
        BinaryPrimitives.WriteInt32BigEndian(length, value.Length);
        stream.Write(length);
        stream.Write(value);
    }
}
