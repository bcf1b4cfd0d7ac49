/*
 * Signs probe plans and transport profiles the way their verifiers check them. The key id is the
 * lowercase hex SHA-256 of the SPKI. Each envelope has version 1, and the signature is taken over
 * the canonical encoding with the signature field empty. A transport envelope then gets its digest
 * computed over the signed envelope, so the digest covers the signature. Signatures always come
 * out low-S, and HighS yields the rejected high-S twin. The sample body and plan are timed around
 * one shared Now.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Security.Cryptography;
using RenleBex.Core.Diagnostics;
using RenleBex.Core.Transport;

namespace RenleBex.Tests.Core;

// Test signing authority: a fresh P-256 key (or a given one), low-S P1363 signatures, and valid sample bodies.
internal sealed class CoreTestSigning : IDisposable
{
    /// <summary>
    /// The P-256 group order n, used to flip S to n - S.
    /// </summary>
    private static readonly BigInteger Order = BigInteger.Parse(
        "0FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551",
        System.Globalization.NumberStyles.HexNumber);

    private readonly ECDsa key;

    /// <summary>
    /// Creates a fresh key. Dispose disposes whichever key the instance holds, including one passed
    /// in.
    /// </summary>
    public CoreTestSigning() : this(ECDsa.Create(ECCurve.NamedCurves.nistP256))
    {
    }

    public CoreTestSigning(ECDsa key) => this.key = key;

    public byte[] Spki => key.ExportSubjectPublicKeyInfo();

    public string KeyId => Convert.ToHexString(SHA256.HashData(Spki)).ToLowerInvariant();

    /// <summary>
    /// Taken once when the type is first used, so every fixture and test that reads it sees the
    /// same instant.
    /// </summary>
    public static DateTimeOffset Now { get; } = DateTimeOffset.UtcNow;

    public SignedTransportProfileEnvelope SignTransport(TransportProfileBody body)
    {
        // Signature and digest are empty while encoding, and signing comes before the digest, so
        // the digest covers the signature.
        var unsigned = new SignedTransportProfileEnvelope(1, KeyId, TransportProfileEnvelopeVerifier.RequiredAlgorithm, body, "", "");
        var signed = unsigned with { SignatureBase64 = Sign(TransportProfileCanonicalEncoding.Encode(unsigned)) };
        return signed with { EnvelopeSha256 = TransportProfileEnvelopeDigest.ComputeSha256(signed) };
    }

    public SignedProbePlanEnvelope SignPlan(ProbePlan plan)
    {
        // A probe plan envelope has no digest field; it is only signed.
        var unsigned = new SignedProbePlanEnvelope(1, KeyId, ProbePlanEnvelopeVerifier.RequiredAlgorithm, plan, "");
        return unsigned with { SignatureBase64 = Sign(ProbePlanCanonicalEncoding.Encode(unsigned)) };
    }

    // Returns the same signature with S replaced by n - S (the malleated high-S twin).
    public static string HighS(string signatureBase64)
    {
        var bytes = Convert.FromBase64String(signatureBase64);
        // In the P1363 layout, r fills bytes 0–31 and s bytes 32–63, big-endian.
        var s = Order - new BigInteger(bytes.AsSpan(32), isUnsigned: true, isBigEndian: true);
        var written = s.ToByteArray(isUnsigned: true, isBigEndian: true);
        // n - S may need fewer than 32 bytes. Clearing the field and right-aligning the value
        // keeps it fixed width: a 31-byte value goes at offset 33, and byte 32 stays zero.
        Array.Clear(bytes, 32, 32);
        written.CopyTo(bytes, 64 - written.Length);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// A transport body valid from one minute before Now to one hour after, with both AWG and
    /// Reality profiles.
    /// </summary>
    public static TransportProfileBody RealityBody() => new(
        1,
        new string('p', 43),
        5,
        Now.AddMinutes(-1),
        Now.AddHours(1),
        7,
        9,
        Convert.ToBase64String(new byte[32]),
        "windows",
        "fra-1",
        "awg_then_vless_reality",
        ["192.0.2.10"],
        new AwgTransportProfile(
            "192.0.2.10", 443, "10.8.0.2", ["0.0.0.0/0", "::/0"], ["10.8.0.1"], 1380,
            Convert.ToBase64String(Enumerable.Repeat((byte)1, 32).ToArray()),
            new AwgObfuscationProfile(4, 40, 70, 0, 0, 0, 0, "1", "2", "3", "4")),
        new RealityTransportProfile(
            "192.0.2.10", 443, "6f1c2d3e-4a5b-4c6d-8e9f-0a1b2c3d4e5f", new string('A', 42) + "E", "0123456789abcdef",
            "www.hetzner.com", "chrome", "xtls-rprx-vision", "raw", "none", "reality"));

    /// <summary>
    /// Two UDP echo targets mapped to fra-1 and ams-1, valid around Now. The revision defaults to
    /// 3, one above the floor the scoring test starts with.
    /// </summary>
    public static ProbePlan GamingPlan(int revision = 3) => new(
        ProbePlan.CurrentSchemaVersion,
        revision,
        Now.AddMinutes(-1),
        Now.AddHours(1),
        10,
        TimeSpan.FromSeconds(1),
        [
            new ProbeTarget("t-fra", "fra.probe.renlebex.example", 7000, ProbeProtocol.UdpEcho, ProbeAddressFamily.IPv4, "fra-1"),
            new ProbeTarget("t-ams", "ams.probe.renlebex.example", 7000, ProbeProtocol.UdpEcho, ProbeAddressFamily.IPv4, "ams-1"),
        ]);

    private string Sign(byte[] data)
    {
        // Because n is odd, any S above n/2 becomes n - S below n/2, so the returned signature is
        // always low-S.
        var signature = key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var s = new BigInteger(signature.AsSpan(32), isUnsigned: true, isBigEndian: true);
        var text = Convert.ToBase64String(signature);
        return s > Order / 2 ? HighS(text) : text;
    }

    public void Dispose() => key.Dispose();
}
