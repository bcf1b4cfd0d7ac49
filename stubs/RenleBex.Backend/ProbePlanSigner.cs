// Stand-in for the RenleBex backend API: signs gaming probe plans with an
// ECDSA P-256 key generated at each start, over the canonical envelope encoding and
// digest that the client (RenleBex.Core.Diagnostics) verifies.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace RenleBex.Backend;

// Protocol and AddressFamily hold the client's enum numbers (udp_echo = 0, ipv4 = 0).
internal sealed record PlanTarget(string TargetId, string Host, int Port, int Protocol, int AddressFamily, string CandidateNodeId);

internal sealed record SignedPlan(
    int Revision,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    int SampleCount,
    TimeSpan PerSampleTimeout,
    IReadOnlyList<PlanTarget> Targets,
    string SignatureBase64,
    string EnvelopeSha256);

internal sealed class ProbePlanSigner : IDisposable
{
    public const string Algorithm = "ecdsa-p256-sha256-p1363";
    public const int EnvelopeVersion = 1;
    public const int SchemaVersion = 2;
    private const string EnvelopeDomain = "RenleBex.ProbePlanEnvelope.v1";
    private const string DigestDomain = "RenleBex.SignedProbePlanEnvelopeDigest.v1";

    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public ProbePlanSigner()
    {
        SubjectPublicKeyInfo = key.ExportSubjectPublicKeyInfo();
        KeyId = Convert.ToHexString(SHA256.HashData(SubjectPublicKeyInfo)).ToLowerInvariant();
    }

    public byte[] SubjectPublicKeyInfo { get; }

    public string KeyId { get; }

    public SignedPlan Sign(
        int revision,
        DateTimeOffset issuedAt,
        DateTimeOffset expiresAt,
        int sampleCount,
        TimeSpan perSampleTimeout,
        IReadOnlyList<PlanTarget> targets)
    {
        byte[] material = Encode(revision, issuedAt, expiresAt, sampleCount, perSampleTimeout, targets);
        byte[] signature = key.SignData(material, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        using var digest = new MemoryStream();
        WriteBytes(digest, Encoding.UTF8.GetBytes(DigestDomain));
        WriteBytes(digest, material);
        WriteBytes(digest, signature);
        return new SignedPlan(
            revision, issuedAt, expiresAt, sampleCount, perSampleTimeout, targets,
            Convert.ToBase64String(signature),
            Convert.ToHexString(SHA256.HashData(digest.ToArray())).ToLowerInvariant());
    }

    private byte[] Encode(
        int revision,
        DateTimeOffset issuedAt,
        DateTimeOffset expiresAt,
        int sampleCount,
        TimeSpan perSampleTimeout,
        IReadOnlyList<PlanTarget> targets)
    {
        using var stream = new MemoryStream();
        WriteString(stream, EnvelopeDomain);
        WriteInt32(stream, EnvelopeVersion);
        WriteString(stream, KeyId);
        WriteString(stream, Algorithm);
        WriteInt32(stream, SchemaVersion);
        WriteInt32(stream, revision);
        WriteInt64(stream, issuedAt.UtcDateTime.Ticks);
        WriteInt64(stream, expiresAt.UtcDateTime.Ticks);
        WriteInt32(stream, sampleCount);
        WriteInt64(stream, perSampleTimeout.Ticks);
        WriteInt32(stream, targets.Count);
        foreach (PlanTarget target in targets)
        {
            WriteString(stream, target.TargetId);
            WriteString(stream, target.Host);
            WriteInt32(stream, target.Port);
            WriteInt32(stream, target.Protocol);
            WriteInt32(stream, target.AddressFamily);
            WriteString(stream, target.CandidateNodeId);
        }
        return stream.ToArray();
    }

    private static void WriteString(Stream stream, string value) => WriteBytes(stream, Encoding.UTF8.GetBytes(value));

    private static void WriteBytes(Stream stream, byte[] value)
    {
        WriteInt32(stream, value.Length);
        stream.Write(value);
    }

    private static void WriteInt32(Stream stream, int value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        stream.Write(bytes);
    }

    private static void WriteInt64(Stream stream, long value)
    {
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(bytes, value);
        stream.Write(bytes);
    }

    public void Dispose() => key.Dispose();
}
